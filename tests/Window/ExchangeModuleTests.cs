/*
 * Checks that initializing the exchange module registers body importers that ExchangeRegistry can
 * find by the extensions stl and ezm3d.
 */
using TELVIBEX.Core;
using TELVIBEX.Exchange;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class ExchangeModuleTests
{
    [Fact]
    public void StartUpRegistersTheExchangers()
    {
        // AppContext.Initialize starts the exchange part this way.
        ExchangeModule.Initialize();
        Assert.NotNull(ExchangeRegistry.FindExchanger<IBodyImporter>("stl"));
        Assert.NotNull(ExchangeRegistry.FindExchanger<IBodyImporter>("ezm3d"));
    }
}
