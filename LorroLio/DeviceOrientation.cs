/*
 * Holds a device orientation as three float vectors (forwards, sideways and earth) plus a quality
 * value, and converts it to and from a binary layout and a text listing. The BinaryReader
 * constructor and both Stream methods use the same field order: earth, then forwards, then
 * sideways, each as x, y, z singles, followed by a double quality. The reader accepts records that
 * have no quality. A static helper computes a signed projection length of one vector onto another.
 */
using System;
using System.IO;

namespace LorroLio
{
    internal class DeviceOrientation
    {
        /// <summary>
        /// Set to 0 by the parameterless constructor, and to -1 by the stream constructor when the
        /// stream ends before a double can be read.
        /// </summary>
        public double m_quality;
        public Vector3DFloatingFixed m_forwardsVector;
        public Vector3DFloatingFixed m_sidewaysVector;
        public Vector3DFloatingFixed m_earthVector;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:LorroLio.DeviceOrientation"/> class.
        /// </summary>
        internal DeviceOrientation()
        {
            m_forwardsVector = new Vector3DFloatingFixed();
            m_sidewaysVector = new Vector3DFloatingFixed();
            m_earthVector = new Vector3DFloatingFixed();
            m_quality = 0;
        }

        /// <summary>
        /// Copies component by component into new vector objects, so later changes to either
        /// orientation's vectors do not reach the other.
        /// </summary>
        public DeviceOrientation(DeviceOrientation deviceOrientation)
        {
            m_forwardsVector = new Vector3DFloatingFixed();
            m_sidewaysVector = new Vector3DFloatingFixed();
            m_earthVector = new Vector3DFloatingFixed();
            this.m_forwardsVector.m_x = deviceOrientation.m_forwardsVector.m_x;
            this.m_forwardsVector.m_y = deviceOrientation.m_forwardsVector.m_y;
            this.m_forwardsVector.m_z = deviceOrientation.m_forwardsVector.m_z;
            this.m_sidewaysVector.m_x = deviceOrientation.m_sidewaysVector.m_x;
            this.m_sidewaysVector.m_y = deviceOrientation.m_sidewaysVector.m_y;
            this.m_sidewaysVector.m_z = deviceOrientation.m_sidewaysVector.m_z;
            this.m_earthVector.m_x = deviceOrientation.m_earthVector.m_x;
            this.m_earthVector.m_y = deviceOrientation.m_earthVector.m_y;
            this.m_earthVector.m_z = deviceOrientation.m_earthVector.m_z;
            this.m_quality = deviceOrientation.m_quality;
        }

        /// <summary>
        /// Reads nine singles (36 bytes) in the order earth, forwards, sideways, which differs from
        /// the order of the field declarations.
        /// </summary>
        public DeviceOrientation(BinaryReader br)
        {
            m_earthVector = new Vector3DFloatingFixed();
            m_earthVector.m_x = br.ReadSingle();
            m_earthVector.m_y = br.ReadSingle();
            m_earthVector.m_z = br.ReadSingle();
            m_forwardsVector = new Vector3DFloatingFixed();
            m_forwardsVector.m_x = br.ReadSingle();
            m_forwardsVector.m_y = br.ReadSingle();
            m_forwardsVector.m_z = br.ReadSingle();
            m_sidewaysVector = new Vector3DFloatingFixed();
            m_sidewaysVector.m_x = br.ReadSingle();
            m_sidewaysVector.m_y = br.ReadSingle();
            m_sidewaysVector.m_z = br.ReadSingle();
            // Reads quality only if at least eight bytes remain, so 36-byte records without
            // quality still load; this reads Position and Length, so it needs a seekable stream.
            if (br.BaseStream.Position + sizeof(double) <= br.BaseStream.Length)
            {
                m_quality = br.ReadDouble();
            }
            else
            {
                m_quality = -1;// No quality entry in the stream.
            }
        }

        /// <summary>
        /// Writes the quality double in every case, so output is always 44 bytes and a quality of
        /// -1 read from a short record is written back as -1.
        /// </summary>
        public void Stream(BinaryWriter bw)
        {
            bw.Write(m_earthVector.m_x);
            bw.Write(m_earthVector.m_y);
            bw.Write(m_earthVector.m_z);
            bw.Write(m_forwardsVector.m_x);
            bw.Write(m_forwardsVector.m_y);
            bw.Write(m_forwardsVector.m_z);
            bw.Write(m_sidewaysVector.m_x);
            bw.Write(m_sidewaysVector.m_y);
            bw.Write(m_sidewaysVector.m_z);
            bw.Write(m_quality);
        }

        /// <summary>
        /// Returns the same 44-byte layout as Stream(BinaryWriter), built in memory.
        /// </summary>
        public byte[] Stream() {
            MemoryStream ms= new MemoryStream();
            BinaryWriter bw = new BinaryWriter(ms);

            Stream(bw);
            return ms.ToArray();
        }

        public override string ToString()
        {
            string s = "";

            s += "Forwards.x " + m_forwardsVector.m_x.ToString("F6") + System.Environment.NewLine;
            s += "Forwards.y " + m_forwardsVector.m_y.ToString("F6") + System.Environment.NewLine;
            s += "Forwards.z " + m_forwardsVector.m_z.ToString("F6") + System.Environment.NewLine;
            s += "Sideways.x " + m_sidewaysVector.m_x.ToString("F6") + System.Environment.NewLine;
            s += "Sideways.y " + m_sidewaysVector.m_y.ToString("F6") + System.Environment.NewLine;
            s += "Sideways.z " + m_sidewaysVector.m_z.ToString("F6") + System.Environment.NewLine;
            s += "Earth.x " + m_earthVector.m_x.ToString("F6") + System.Environment.NewLine;
            s += "Earth.y " + m_earthVector.m_y.ToString("F6") + System.Environment.NewLine;
            s += "Earth.z " + m_earthVector.m_z.ToString("F6") + System.Environment.NewLine;
            s += "Quality " + m_quality.ToString("F6") + System.Environment.NewLine;
            return s;
        }

        /// <summary>
        /// Each component equals the matching B component times the dot product A·B, so the vector
        /// is (A·B)B and its length is |A·B| times |B|; for a unit-length B this is the scalar
        /// projection. Example: A=(-1,-1,-1) and B=(1,1,1) give x=y=z=-3 and a length of
        /// sqrt(27)≈5.196.
        /// </summary>
        public static double projectVectorOntoVector(double Ax, double Ay, double Az, double Bx, double By, double Bz)
        {
            double x, y, z, projVec;

            x = Ax * (Bx * Bx) + Ay * (Bx*By) + Az * (Bx * Bz);
            y = Ax * (By * Bx) + Ay * (By * By) + Az * (By * Bz);
            z = Ax * (Bz * Bx) + Ay * (Bz * By) + Az * (Bz * Bz);
            // The square root is narrowed to float precision before being stored as a double.
            projVec = (float)Math.Sqrt(x * x + y * y + z * z);

            // Each ratio recovers A·B, so the result turns negative when the dot product is
            // negative; in the example, x1=-3 gives -5.196.
            double x1 = x / Bx, y1 = y / By, z1 = z / Bz;

            if (x1 < 0 || y1 < 0 || z1 < 0)
            {
                projVec = -projVec;
            }

            return projVec;
        }
    }
}
