using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TELVIBEX.Common.Serialization;

namespace TELVIBEX.Core
{
  /// <summary>
  /// The file formats known to the program. Each exchanger registers itself once at start-up;
  /// the file dialogs list them by kind (body importer, sketch importer, drawing exporter) and a
  /// file is opened with the first one that lists its extension. The options of the exchangers
  /// are kept between sessions, one settings file per exchanger.
  /// </summary>
  public static class ExchangeRegistry
  {
    private static readonly List<IExchanger> _Exchangers = new();

    /// <summary>
    /// Where the settings files are kept.
    /// </summary>
    internal static string SettingsDirectory { get; set; } = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TELVIBEX", "Exchange");

    /// <summary>
    /// Adds the exchanger; one registered before of the same type is replaced.
    /// </summary>
    public static void Register(IExchanger exchanger)
    {
      ArgumentNullException.ThrowIfNull(exchanger);
      lock (_Exchangers)
      {
        int index = _Exchangers.FindIndex(item => item.GetType() == exchanger.GetType());
        if (index >= 0)
          _Exchangers[index] = exchanger;
        else
          _Exchangers.Add(exchanger);
      }
    }

    /// <summary>
    /// The exchangers of kind T in the order they were registered.
    /// </summary>
    public static IEnumerable<T> EnumerateExchanger<T>() where T : class
    {
      lock (_Exchangers)
        return _Exchangers.OfType<T>().ToArray();
    }

    /// <summary>
    /// The first exchanger of kind T that lists the extension (without the point, any case);
    /// null when none does.
    /// </summary>
    public static T FindExchanger<T>(string extension) where T : class
    {
      if (string.IsNullOrEmpty(extension))
        return null;
      lock (_Exchangers)
      {
        return _Exchangers.OfType<T>().FirstOrDefault(exchanger =>
          ((IExchanger)exchanger).Extensions?.Any(item => string.Equals(item, extension, StringComparison.OrdinalIgnoreCase)) == true);
      }
    }

    /// <summary>
    /// Gives every exchanger that has options the ones saved last. A missing or unreadable file
    /// leaves the exchanger's options as they are.
    /// </summary>
    public static void LoadSettings()
    {
      foreach (var exchanger in EnumerateExchanger<IExchanger>())
      {
        if (exchanger.Settings == null)
          continue;
        string path = _GetSettingsPath(exchanger);
        try
        {
          if (!File.Exists(path))
            continue;
          string text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
          var context = new SerializationContext(SerializationScope.SettingsFile);
          if (Serializer.Deserialize<IExchangerSettings>(text, context) is { } settings && !context.HasErrors)
            exchanger.Settings = settings;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
      }
    }

    /// <summary>
    /// Keeps the options of every exchanger that has some for the next session.
    /// </summary>
    public static void SaveSettings()
    {
      foreach (var exchanger in EnumerateExchanger<IExchanger>())
      {
        if (exchanger.Settings is not { } settings)
          continue;
        string path = _GetSettingsPath(exchanger);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string text = Serializer.Format(Serializer.Serialize(settings, new SerializationContext(SerializationScope.SettingsFile)));
        File.WriteAllText(path, text, new UTF8Encoding(false));
      }
    }

    private static string _GetSettingsPath(IExchanger exchanger)
      => Path.Combine(SettingsDirectory, exchanger.GetType().FullName + ".xset");
  }
}
