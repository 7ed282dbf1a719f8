/*
 * Declares a single bool-returning call named ConsumePcAdjustment.
 */
namespace BraraTec.Core;

public interface IPcAdjustSource
{
    bool ConsumePcAdjustment();
}
