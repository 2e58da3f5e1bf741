/*
 * Record subtype that adds no members of its own.
 */
namespace TorleTor
{
    public class CardReaderRecord:Record
    {
    }
}
