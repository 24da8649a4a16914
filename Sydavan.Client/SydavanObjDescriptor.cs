/*
 * Bundles one object with its CreatePolicy and ObjectMetadata, plus a slot for an exception
 * recorded against that object. The Obj and Policy setters reject null, so the constructor throws
 * ArgumentNullException when either argument is null, while Metadata and InsertException accept
 * null.
 */
using System;

namespace Sydavan.Client
{
	public class SydavanObjDescriptor
	{
        private object _obj;
        private ObjectMetadata _meta;
        private CreatePolicy _policy;
        private Exception _insertException;

		public SydavanObjDescriptor(object obj, CreatePolicy policy, ObjectMetadata metadata)
		{
            // Obj is assigned before Policy, so when both are null the exception names "Obj".
            this.Obj = obj;
            this.Metadata = metadata;
            this.Policy = policy;
		}
        public CreatePolicy Policy
        {
            get
            {
                return _policy;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("Policy");
                _policy = value;
            }
        }
        public ObjectMetadata Metadata
        {
            get
            {
                return _meta;
            }
            set
            {
                _meta = value;
            }
        }
        public Object Obj
        {
            get
            {
                return _obj;
            }
            set
            {
                if (value == null) throw new ArgumentNullException("Obj");
                _obj = value;
            }
        }
        /// <summary>
        /// Stays null until a caller assigns it.
        /// </summary>
        public Exception InsertException
        {
            get
            {
                return _insertException;
            }
            set
            {
                _insertException = value;
            }
        }
    } // class SydavanObjDescriptor
} // namespace Sydavan.Client
