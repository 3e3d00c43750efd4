/*
 * Reports a failed support creation, carrying either the offending Support without a message, or a
 * message with an optional inner exception.
 */
namespace DentalNesting
{
    using System;
    using DentalBaseDotNet;

    public class SupportCreationException : Exception
    {
        public Support Support;

        public SupportCreationException(Support sup)
        {
            Support = sup;
        }

        public SupportCreationException(String error)
            : base(error)
        {
        }

        public SupportCreationException(string error, Exception e)
            : base(error, e)
        {            
        }
    }
}
