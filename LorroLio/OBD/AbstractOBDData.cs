namespace LorroLio.OBD
{
    /// <summary>
    /// A mode-01 reply: Load takes the data bytes after the PID as hex text ("1AF8") and keeps
    /// the first Length of them as A, B, C and D.
    /// </summary>
    public abstract class AbstractOBDData : IOBDData
    {
        private readonly byte[] _data;

        public byte PID { get; }

        protected int A => _data.Length > 0 ? _data[0] : 0;
        protected int B => _data.Length > 1 ? _data[1] : 0;
        protected int C => _data.Length > 2 ? _data[2] : 0;
        protected int D => _data.Length > 3 ? _data[3] : 0;

        protected AbstractOBDData(byte pid, int length)
        {
            PID = pid;
            _data = new byte[length];
        }

        public virtual void Load(string data)
        {
            for (int i = 0; i < _data.Length && (i * 2) + 2 <= data.Length; i++)
            {
                _data[i] = (byte)data.Substring(i * 2, 2).GetHexVal();
            }
        }
    }
}
