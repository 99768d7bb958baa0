/*
 * Configures the planar vector pipeline for ai and eps files, reading them with
 * AiGeometryReader.TryRead.
 */
using TELVIBEX.Exchange.Ai;

namespace TELVIBEX.Exchange;

#nullable enable

internal sealed class AiExchanger : PlanarVectorExchanger
{
	public AiExchanger()
		: base("Adobe Illustrator / EPS", ["ai", "eps"], AiGeometryReader.TryRead) {}
}
