/*
 * Declares the public D3S part kinds and an internal enum of short type names.
 */
using DentalBaseDotNet;

namespace DentalNesting.DentalCAMReaders.CAMReaderD3S
{
    public enum D3SPartType
    {
        Inner,
        Outer,
        InnerMargin,
        OuterMargin,
        Connector,
        Equator,
        Pontic
    }

    enum Types
    {
        a,i,x,inner,outer
    }
}
