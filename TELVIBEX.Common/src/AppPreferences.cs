using System.IO;
using System.Globalization;
using System.Text;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Common;

/// <summary>
/// The per-user program preferences kept outside the settings batch of a machine, currently the
/// user-interface language. <see cref="Instance"/> is read once from <see cref="StoragePath"/>;
/// the options dialog edits a <see cref="Copy"/>, writes its <see cref="Encode"/>d bytes to that
/// path and then applies the language to the instance.
/// </summary>
[SerializeType]
public sealed class AppPreferences
{
    private static readonly Lazy<AppPreferences> _Instance = new(Load);

    public static string StoragePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TELVIBEX", "AppPreferences.xset");

    public static AppPreferences Instance => _Instance.Value;

    /// <summary>
    /// The language-pack id; by default the culture name of the user interface, e.g. "zh-CN".
    /// </summary>
    [SerializeMember]
    public string Language { get; set; } = CultureInfo.CurrentUICulture.Name;

    public AppPreferences Copy() => (AppPreferences)MemberwiseClone();

    /// <summary>
    /// The file contents: formatted serializer text, UTF-8 without a byte order mark.
    /// </summary>
    public byte[] Encode() =>
        new UTF8Encoding(false).GetBytes(Serializer.Format(
            Serializer.Serialize(this, new SerializationContext(SerializationScope.SettingsFile))));

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    private static AppPreferences Load()
    {
        try
        {
            if (File.Exists(StoragePath))
            {
                string text = File.ReadAllText(StoragePath, Encoding.UTF8).TrimStart('\uFEFF');
                var context = new SerializationContext(SerializationScope.SettingsFile);
                if (Serializer.Deserialize<AppPreferences>(text, context) is { } loaded && !context.HasErrors)
                    return loaded;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return new AppPreferences();
    }
}
