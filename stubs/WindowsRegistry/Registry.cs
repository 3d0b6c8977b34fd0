// Stand-in for the Windows registry API (Microsoft.Win32.Registry / RegistryKey), used only when
// the project is not built on Windows, where .NET's own registry types throw
// PlatformNotSupportedException. It keeps the registry as folders and JSON files on disk, so a
// test run and the program (separate processes) see the same data. Nothing is cached: every call
// reads or writes the disk.
//
// Seeding data for a run:
//   Root folder: $REGISTRY_STANDIN_DIR (read on every access), default ~/.alvarel-registry.
//   One folder per hive: HKLM, HKCU, HKCR, HKU, then one folder per key below it.
//   A key's values live in a ".values.json" file inside the key's folder; the default value has
//   the name "". Key and value names match ignoring case, as on Windows.
//   Kinds: String/ExpandString = JSON string, DWord = int, QWord = long,
//          Binary = base64 string (or an array of numbers), MultiString = array of strings.
//   HKLM opened with RegistryView.Registry32 maps SOFTWARE\... to SOFTWARE\WOW6432Node\...
//
// Example: $REGISTRY_STANDIN_DIR/HKLM/SOFTWARE/Microsoft/Windows/CurrentVersion/Uninstall/Foo/.values.json
//   { "DisplayName":   { "Kind": "String", "Value": "Foo" },
//     "EstimatedSize": { "Kind": "DWord",  "Value": 2048 } }

using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryHive
{
    ClassesRoot = unchecked((int)0x80000000),
    CurrentUser = unchecked((int)0x80000001),
    LocalMachine = unchecked((int)0x80000002),
    Users = unchecked((int)0x80000003),
}

public enum RegistryView
{
    Default = 0,
    Registry64 = 0x100,
    Registry32 = 0x200,
}

public enum RegistryValueKind
{
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11,
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
    public static readonly RegistryKey LocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
    public static readonly RegistryKey ClassesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default);
    public static readonly RegistryKey Users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);

    /// <summary>Reads a value by full key name such as HKEY_CURRENT_USER\Software\X. Returns null
    /// when the key is missing and defaultValue when only the value is missing.</summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        ArgumentNullException.ThrowIfNull(keyName);
        int slash = keyName.IndexOf('\\');
        string root = slash < 0 ? keyName : keyName[..slash];
        RegistryKey baseKey = root.ToUpperInvariant() switch
        {
            "HKEY_CURRENT_USER" => CurrentUser,
            "HKEY_LOCAL_MACHINE" => LocalMachine,
            "HKEY_CLASSES_ROOT" => ClassesRoot,
            "HKEY_USERS" => Users,
            _ => throw new ArgumentException($"Invalid registry root in key name '{keyName}'.", nameof(keyName)),
        };
        using RegistryKey? key = slash < 0 ? baseKey : baseKey.OpenSubKey(keyName[(slash + 1)..]);
        return key?.GetValue(valueName, defaultValue);
    }
}

public sealed class RegistryKey : IDisposable
{
    private const string ValuesFile = ".values.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly RegistryHive _hive;
    private readonly RegistryView _view;
    private readonly string[] _path;   // logical path below the hive, as the caller gave it
    private readonly bool _writable;
    private readonly bool _isRoot;
    private bool _closed;

    private RegistryKey(RegistryHive hive, RegistryView view, string[] path, bool writable)
    {
        _hive = hive; _view = view; _path = path; _writable = writable; _isRoot = path.Length == 0;
    }

    /// <summary>Full key name, e.g. HKEY_CURRENT_USER\Software\X.</summary>
    public string Name => string.Join('\\', new[] { HiveName(_hive) }.Concat(_path));

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        HiveFolder(hKey); // validates the hive
        return new RegistryKey(hKey, view, Array.Empty<string>(), writable: true);
    }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        ArgumentNullException.ThrowIfNull(name);
        EnsureOpen();
        string[] path = Combine(name);
        return Resolve(path, create: false) == null ? null : new RegistryKey(_hive, _view, path, writable);
    }

    /// <summary>Opens or creates the key and all keys between; the result is writable.</summary>
    public RegistryKey CreateSubKey(string subkey)
    {
        ArgumentNullException.ThrowIfNull(subkey);
        EnsureWritable();
        string[] path = Combine(subkey);
        Resolve(path, create: true);
        return new RegistryKey(_hive, _view, path, writable: true);
    }

    public string[] GetSubKeyNames()
    {
        EnsureOpen();
        string? dir = Resolve(_path, create: false);
        return dir == null ? Array.Empty<string>()
            : Directory.GetDirectories(dir).Select(d => Path.GetFileName(d)!).Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public string[] GetValueNames()
    {
        EnsureOpen();
        return LoadValues(Resolve(_path, create: false)).Keys.ToArray();
    }

    /// <summary>null or "" reads the default value. Returns null when the value is missing.</summary>
    public object? GetValue(string? name) => GetValue(name, null);

    public object? GetValue(string? name, object? defaultValue)
    {
        EnsureOpen();
        var values = LoadValues(Resolve(_path, create: false));
        return values.TryGetValue(name ?? "", out var entry) ? ToClr(entry) ?? defaultValue : defaultValue;
    }

    public void SetValue(string? name, object value) => SetValue(name, value, RegistryValueKind.Unknown);

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        EnsureWritable();
        if (valueKind == RegistryValueKind.Unknown)
            valueKind = value switch
            {
                int => RegistryValueKind.DWord,
                long => RegistryValueKind.QWord,
                byte[] => RegistryValueKind.Binary,
                string[] => RegistryValueKind.MultiString,
                Array => throw new ArgumentException($"Registry does not support arrays of type '{value.GetType().Name}'.", nameof(value)),
                _ => RegistryValueKind.String,
            };
        object stored;
        try
        {
            stored = valueKind switch
            {
                RegistryValueKind.String or RegistryValueKind.ExpandString => value.ToString() ?? "",
                RegistryValueKind.DWord => value is uint u ? unchecked((int)u) : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture),
                RegistryValueKind.QWord => value is ulong ul ? unchecked((long)ul) : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture),
                RegistryValueKind.Binary or RegistryValueKind.None => (byte[])value,
                RegistryValueKind.MultiString => (string[])value,
                _ => throw new ArgumentException($"Unsupported value kind {valueKind}.", nameof(valueKind)),
            };
        }
        catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException)
        {
            throw new ArgumentException($"The type of the value object did not match the specified RegistryValueKind ({valueKind}).", nameof(value), e);
        }
        string dir = Resolve(_path, create: true)!;
        var values = LoadValues(dir);
        values[name ?? ""] = new Entry { Kind = valueKind.ToString(), Value = JsonSerializer.SerializeToElement(stored) };
        SaveValues(dir, values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        string? dir = Resolve(_path, create: false);
        var values = LoadValues(dir);
        if (dir != null && values.Remove(name ?? ""))
            SaveValues(dir, values);
        else if (throwOnMissingValue)
            throw new ArgumentException("No value exists with that name.", nameof(name));
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        ArgumentNullException.ThrowIfNull(subkey);
        EnsureWritable();
        string[] path = Combine(subkey);
        if (path.Length == 0)
            throw new ArgumentException("Cannot delete a registry hive's subtree.", nameof(subkey));
        string? dir = Resolve(path, create: false);
        if (dir != null)
            Directory.Delete(dir, recursive: true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException("Cannot delete a subkey tree because the subkey does not exist.", nameof(subkey));
    }

    public void Close() => Dispose();

    // Root keys (Registry.* and OpenBaseKey) stay usable after Dispose, as on Windows.
    public void Dispose() { if (!_isRoot) _closed = true; }

    // ---- storage ------------------------------------------------------------------------------

    private sealed class Entry
    {
        public string Kind { get; set; } = "";
        public JsonElement Value { get; set; }
    }

    private static string RootDir
    {
        get
        {
            string? dir = Environment.GetEnvironmentVariable("REGISTRY_STANDIN_DIR");
            return string.IsNullOrEmpty(dir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".alvarel-registry")
                : dir;
        }
    }

    private static string HiveFolder(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKLM",
        RegistryHive.CurrentUser => "HKCU",
        RegistryHive.ClassesRoot => "HKCR",
        RegistryHive.Users => "HKU",
        _ => throw new ArgumentException($"Unsupported registry hive {hive}.", nameof(hive)),
    };

    private static string HiveName(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
        RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
        RegistryHive.ClassesRoot => "HKEY_CLASSES_ROOT",
        _ => "HKEY_USERS",
    };

    private string[] Combine(string name) =>
        _path.Concat(name.Split('\\', StringSplitOptions.RemoveEmptyEntries)).ToArray();

    /// <summary>Maps a logical key path to its folder, applying WOW64 redirection and matching
    /// names ignoring case. Returns null if missing (unless create is set).</summary>
    private string? Resolve(string[] logical, bool create)
    {
        var segments = logical.ToList();
        if (_hive == RegistryHive.LocalMachine && _view == RegistryView.Registry32
            && segments.Count > 0 && segments[0].Equals("SOFTWARE", StringComparison.OrdinalIgnoreCase)
            && !(segments.Count > 1 && segments[1].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase)))
            segments.Insert(1, "WOW6432Node");

        string dir = Path.Combine(RootDir, HiveFolder(_hive));
        if (!Directory.Exists(dir))
        {
            if (!create) return segments.Count == 0 ? dir : null;
            Directory.CreateDirectory(dir);
        }
        foreach (string segment in segments)
        {
            string? match = Directory.Exists(Path.Combine(dir, segment)) ? Path.Combine(dir, segment)
                : Directory.EnumerateDirectories(dir).Order(StringComparer.Ordinal)
                    .FirstOrDefault(d => string.Equals(Path.GetFileName(d), segment, StringComparison.OrdinalIgnoreCase));
            if (match == null)
            {
                if (!create) return null;
                match = Directory.CreateDirectory(Path.Combine(dir, segment)).FullName;
            }
            dir = match;
        }
        return dir;
    }

    private static Dictionary<string, Entry> LoadValues(string? dir)
    {
        var result = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        string? file = dir == null ? null : Path.Combine(dir, ValuesFile);
        if (file == null || !File.Exists(file)) return result;
        var stored = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file), JsonOptions);
        foreach (var (name, entry) in stored ?? new())
            result[name] = entry;
        return result;
    }

    private static void SaveValues(string dir, Dictionary<string, Entry> values)
    {
        // Write to a temp file and rename, so a reader in another process never sees half a file.
        string file = Path.Combine(dir, ValuesFile);
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(values, JsonOptions));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>Converts a stored value to the CLR type Windows returns for its kind.</summary>
    private static object? ToClr(Entry entry)
    {
        JsonElement v = entry.Value;
        if (!Enum.TryParse(entry.Kind, ignoreCase: true, out RegistryValueKind kind))
            kind = v.ValueKind switch // Kind missing or unknown in a hand-written file: infer it.
            {
                JsonValueKind.Number => v.TryGetInt32(out _) ? RegistryValueKind.DWord : RegistryValueKind.QWord,
                JsonValueKind.Array => RegistryValueKind.MultiString,
                _ => RegistryValueKind.String,
            };
        return kind switch
        {
            RegistryValueKind.String => AsString(v),
            RegistryValueKind.ExpandString => Environment.ExpandEnvironmentVariables(AsString(v)),
            RegistryValueKind.DWord => v.TryGetInt32(out int i) ? i : v.TryGetUInt32(out uint u) ? unchecked((int)u) : (int)v.GetInt64(),
            RegistryValueKind.QWord => v.TryGetInt64(out long l) ? l : unchecked((long)v.GetUInt64()),
            RegistryValueKind.MultiString => v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().Select(AsString).ToArray() : new[] { AsString(v) },
            _ => v.ValueKind switch // Binary, None, Unknown
            {
                JsonValueKind.String => v.GetBytesFromBase64(),
                JsonValueKind.Array => v.EnumerateArray().Select(b => b.GetByte()).ToArray(),
                _ => null,
            },
        };
    }

    private static string AsString(JsonElement v) =>
        v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ValueKind == JsonValueKind.Null ? "" : v.GetRawText();

    private void EnsureOpen() => ObjectDisposedException.ThrowIf(_closed, this);

    private void EnsureWritable()
    {
        EnsureOpen();
        if (!_writable) throw new UnauthorizedAccessException($"Cannot write to the registry key '{Name}'.");
    }
}
