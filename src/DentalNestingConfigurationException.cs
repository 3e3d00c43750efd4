/*
 * Declares an Exception subclass with no members of its own; its three constructors pass an
 * optional message and inner exception unchanged to the base class.
 */
using System;


namespace DentalNesting
{
    public class DentalNestingConfigurationException : Exception
    {
        public DentalNestingConfigurationException()
        {
        }
        
        public DentalNestingConfigurationException(String str)
            :base(str)
        {
        }
        
        public DentalNestingConfigurationException(String str, Exception exc)
            :base(str, exc)
        {
            
        }
        
        
        
    }
}
