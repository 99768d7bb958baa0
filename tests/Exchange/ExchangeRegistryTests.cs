/*
 * Registers a probe exporter in the static ExchangeRegistry, then checks lookup by extension and
 * kind and a save and load of its settings through SettingsDirectory. Separately, checks that
 * ProcessingScope.ExecuteWithGuards turns a thrown exception into an error message and a false
 * result.
 */
using System;
using System.IO;
using TELVIBEX.Common.Serialization;
using TELVIBEX.Core;
using Xunit;

namespace TELVIBEX.Tests.Exchange;

[SerializeType]
public sealed class RegistryProbeSettings : IExchangerSettings
{
    [SerializeMember]
    public double Scaling { get; set; } = 1.0;
}

/// <summary>
/// Implements only IDrawingExporter, so an ISketchImporter lookup for the same extension finds
/// nothing.
/// </summary>
public sealed class RegistryProbeExchanger : IDrawingExporter
{
    public string Description => "Registry probe";
    public string[] Extensions { get; } = ["rgp"];
    public IExchangerSettings Settings { get; set; } = new RegistryProbeSettings();
    public bool CanExportToClipboard() => false;
    public bool CanImportFromClipboard(Clipboard clipboard) => false;
    public bool DoExport(string fileName, TELVIBEX.Core.Drawing.Drawing drawing) => false;
}

public class ExchangeRegistryTests
{
    [Fact]
    public void ExchangerIsFoundByExtensionOfAnyCaseOnlyForItsKindAndKeepsItsSettings()
    {
        var exchanger = new RegistryProbeExchanger();
        ExchangeRegistry.Register(exchanger);
        Assert.Same(exchanger, ExchangeRegistry.FindExchanger<IDrawingExporter>("RGP"));
        Assert.Null(ExchangeRegistry.FindExchanger<ISketchImporter>("rgp"));
        Assert.Null(ExchangeRegistry.FindExchanger<IDrawingExporter>(null));

        // A fresh directory per run keeps earlier saves out of LoadSettings.
        ExchangeRegistry.SettingsDirectory = Path.Combine(Path.GetTempPath(), "e2-exchange-" + Guid.NewGuid().ToString("N"));
        ((RegistryProbeSettings)exchanger.Settings).Scaling = 25.4;
        ExchangeRegistry.SaveSettings();
        // A new object has Scaling 1.0, so a value of 25.4 after loading can only come from the
        // saved file.
        exchanger.Settings = new RegistryProbeSettings();
        ExchangeRegistry.LoadSettings();
        Assert.Equal(25.4, ((RegistryProbeSettings)exchanger.Settings).Scaling);
    }
}

public class ProcessingScopeTests
{
    [Fact]
    public void GuardedWorkThatThrowsIsReportedUnderItsDescriptionAndGivesFalse()
    {
        var context = CoreContext.Current ?? new CoreContext();
        bool result = ProcessingScope.ExecuteWithGuards(null, "Exporting vector to DWG",
            () => throw new IOException("disk full"));
        Assert.False(result);
        // The description becomes the message title and the exception's message its detail.
        Assert.Contains(context.MessageHandler.Messages,
            m => m.Severity == MessageSeverity.Error && m.Title == "Exporting vector to DWG" && m.Detail == "disk full");
        // No scope stays open after the guarded call returns.
        Assert.Null(ProcessingScope.Current);
    }
}
