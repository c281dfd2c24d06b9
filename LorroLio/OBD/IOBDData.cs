/*
 * A data item identified by a PID byte and filled by parsing a string.
 */
namespace LorroLio.OBD
{
    public interface IOBDData
    {
        byte PID { get; }
        void Load(string data);
    }
}
