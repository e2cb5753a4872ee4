/*
 * Holds the source address, destination address and PGN that transport-message checkers compare
 * received messages against; the values are set once in the constructor.
 */
namespace MelveNix.src.j1939.Messages
{
    public abstract class TransportPGNChecker : FormatChecker
    {
        protected int SourceAddress { get; init; }
        protected int DestinationAddress { get; init; }
        protected PGN SpecfiedPgn { get; init; }

        public TransportPGNChecker(int sourceAddress, int destinationAddress, PGN specfiedPgn)
        {
            SourceAddress = sourceAddress;
            DestinationAddress = destinationAddress;
            SpecfiedPgn = specfiedPgn;
        }

    }
}
