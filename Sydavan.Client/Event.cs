using System;

namespace Sydavan.Client
{
	/// <summary>
	/// Represents an event sent by an invoked remote object.
	/// </summary>
	public class Event
	{
        private byte[] _invokeParam;
        private bool _paramDecoded;
        private string _eventInfo;
        private Byte[] _payload;        

        /// <summary>
        /// Gets the <see cref="CachedObjectId"/> of the client object which posted the event.
        /// </summary>
        public CachedObjectId ObjectId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the <see cref="NamedCache"/> of the client object which posted the event.
        /// </summary>
        public NamedCache NamedCache
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the event arguments provided by the client object which posted the event.
        /// </summary>
        public string EventInfo
        {
            get
            {
                if (!_paramDecoded)
                {
                    DecodeParams();
                }                

                return _eventInfo;
            }
        }

        /// <summary>
        /// Gets the event payload provided by the client object which posted the event.
        /// </summary>
        public Byte[] Payload
        {
            get
            {
                if (!_paramDecoded)
                {
                    DecodeParams();
                }                
                return _payload;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal Event(CachedObjectId id, NamedCache nc, byte[] invokeParam)
        {
            if (invokeParam.Length < 4)
            {
                throw new MethodInvocationException("Posted event payload cannot be less that 4 bytes long.");
            }
            
            this.ObjectId = id;
            this.NamedCache = nc;            
            this._invokeParam = invokeParam;
            this._paramDecoded = false;                        
        }

        
        private void DecodeParams()
        {
            int eventInfoLength = BitConverter.ToInt32(_invokeParam, 0);
            if (eventInfoLength > 0)
            {
                System.Text.Encoding enc = new System.Text.UTF8Encoding(false, true);
                this._eventInfo = enc.GetString(_invokeParam, 4, eventInfoLength);
            }
            else
            {
                _eventInfo = string.Empty;
            }
            this._payload = new byte[_invokeParam.Length - 4 - eventInfoLength];
            Buffer.BlockCopy(_invokeParam, 4 + eventInfoLength, _payload, 0, this._payload.Length);
            _invokeParam = null;
            _paramDecoded = true;
        }
	}
}
