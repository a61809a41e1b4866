/*
 * Byte range from Start up to, not including, End; Length is End minus Start.
 */
namespace Telbezo.Evdavia.Update
{
    public class DataSegment
    {
        public int Start { get; set; }
        public int End { get; set; }

        public int Length
        {
            get { return End - Start; }
        }
    }
}
