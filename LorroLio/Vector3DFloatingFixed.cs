/*
 * Stores a 3D vector as floats and exposes each component as a signed fixed-point value with 15
 * fraction bits, packed into a UInt16.
 */
using System;
namespace LorroLio {
    internal class Vector3DFloatingFixed
    {
        public float m_x;
        public float m_y;
        public float m_z;

        public UInt16 p_s0b15x { get { return FloatToSigned0b15(m_x); } }
        public UInt16 p_s0b15y { get { return FloatToSigned0b15(m_y); } }
        public UInt16 p_s0b15z { get { return FloatToSigned0b15(m_z); } }

        /// <summary>
        /// Clamps to [-1, 0.9999695] so that val*32768 fits a short, truncates toward zero, then
        /// reinterprets the bits; for example, -0.5 gives -16384, returned as 49152.
        /// </summary>
        private UInt16 FloatToSigned0b15(float val)
        {
            if (val > 0.9999695f)
                val = 0.9999695f;
            if (val < -1f)
                val = -1f;
            return (UInt16)(short)(val * 32768.0f);
        }

        public Vector3DFloatingFixed()
        {
            m_x = 0;
            m_y = 0;
            m_z = 0;
        }
    }
}
