using System;
using System.IO;

namespace Sydavan.Client.MethodInvocation
{
    /// <summary>
    /// An invocation's parameter. With a serializer the parameter is held as its serialized
    /// bytes, to be stored under Key for the workers to read; without one, or when it is null,
    /// it travels as the object itself.
    /// </summary>
    internal class InvokeParamHolder
    {
        internal delegate void ParamSerializer(Stream stream, object param);

        public InvokeParamHolder(object param, ParamSerializer serializer)
        {
            Value = param;
            Key = new StateServerKey(Guid.NewGuid());
            if (serializer == null || param == null)
            {
                ParamLocation = InvokeParamLocation.Object;
            }
            else
            {
                MemoryStream stream = new MemoryStream();
                serializer(stream, param);
                SerializedBytes = stream.ToArray();
                ParamLocation = InvokeParamLocation.RawBytes;
            }
        }

        /// <summary>
        /// The temporary key the serialized parameter is stored under.
        /// </summary>
        public StateServerKey Key { get; private set; }
        public InvokeParamLocation ParamLocation { get; private set; }
        public byte[] SerializedBytes { get; private set; }
        public object Value { get; private set; }
    }
}
