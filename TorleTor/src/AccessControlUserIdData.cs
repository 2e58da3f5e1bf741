/*
 * Pairs a short index with a long code; the empty constructor leaves both zero until they are set.
 */
namespace TorleTor
{
    public class AccessControlUserIdData
    {
        public short Index { get; set; }
        public long Code { get; set; }

        public AccessControlUserIdData()
        {
        }

        public AccessControlUserIdData(short index, long code)
        {
            Index = index;
            Code = code;
        }
    }
}
