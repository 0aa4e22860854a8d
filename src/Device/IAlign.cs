/*
 * Declares the aligner operations: lifting, and aligning a wafer of a given size.
 */
using Aitex.Core.Common;

namespace Virgo_DRT.Device
{
    internal interface IAlign
    {
        void Lift();

        void Align(WaferSize size);
    }
}
