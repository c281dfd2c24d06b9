/*
 * Decodes OBD reply text into typed data objects using a static PID-to-type table that ResolvePid
 * fills, so a type decodes only after ResolvePid has been called for it.
 */
using System;
using System.Collections.Generic;

namespace LorroLio.OBD
{
    public class ObdDecoder
    {
        protected static Dictionary<byte, Type> DataTypeCache { get; } = new Dictionary<byte, Type>();
        protected static Dictionary<Type, byte> PidCache { get; } = new Dictionary<Type, byte>();

        public static AbstractOBDData DecodeObdMessage(string message)
        {
            message = message.Replace(" ", "");
            
            // Replies must start with '4' and have more than four characters. "41 0C 1A F8"
            // becomes PID 0x0C with "1AF8" passed to Load, and unregistered PIDs give null.
            if (message.Length > 4 && message[0] == '4')
            {
                var header = message[1].GetHexVal();
                var pid = (byte) message.Substring(2, 2).GetHexVal();
                if (DataTypeCache.TryGetValue(pid, out Type type))
                {
                    var result = (IOBDData) Activator.CreateInstance(type);
                    result.Load(message.Substring(4, message.Length - 4));
                    return (AbstractOBDData) result;
                }
            }

            return null;
        }

        public static byte ResolvePid<T>()
            where T : class, IOBDData, new()
        {
            if (!PidCache.TryGetValue(typeof(T), out var pid))
            {
                pid = new T().PID;
                // Dictionary.Add throws if two types report the same PID.
                PidCache.Add(typeof(T), pid);
                DataTypeCache.Add(pid, typeof(T));
            }

            return pid;
        }
    }
}
