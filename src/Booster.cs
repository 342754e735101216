/*
 * Two enums for a render outcome and a vinylizer quality level.
 */
namespace MibeLix
{
	internal enum RenderResult
	{
		Complete,
		Partial,
		RetryLater
	}
	internal enum VinilizerQuality
	{
		VERY_HIGH,
		HIGH,
		MEDIUM
	}
}
