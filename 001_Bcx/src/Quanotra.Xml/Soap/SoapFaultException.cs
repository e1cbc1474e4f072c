/*
 * Exception that carries a SoapFault and uses the fault's text as its message. The fault field is
 * not serialized, so an instance rebuilt through the serialization constructor has a null Fault.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Quanotra.Xml
{
    [Serializable]
    public sealed class SoapFaultException : Exception
    {
        [NonSerialized]
        private readonly SoapFault fault;


        public SoapFaultException(SoapFault fault, Exception innerException)
            : base(fault.ToString(), innerException)
        {
            this.fault = fault;
        }


        /// <summary>
        /// Called by the formatter during deserialization; it restores only the base exception
        /// state, never the fault.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        private SoapFaultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }


        public SoapFault Fault
        {
            get
            {
                return this.fault;
            }
        }
    }
}
