/*
 * Configures the planar vector pipeline for plt, hpgl, hpg and hgl files, reading them with
 * PltGeometryReader.TryRead.
 */
using TELVIBEX.Exchange.Plt;

namespace TELVIBEX.Exchange;

#nullable enable

internal sealed class PltExchanger : PlanarVectorExchanger
{
	public PltExchanger()
		: base("HP-GL Plotter File", ["plt", "hpgl", "hpg", "hgl"], PltGeometryReader.TryRead) {}
}
