/*
 * Holds a long key paired with a byte-array value.
 */
namespace Sellerix.Storage.Logic
{
    public class KeyValue
    {
        public long Key { get; set; }
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public byte[] Value { get; set; }
    }
}
