/*
 * Exception type with the usual constructors: none, a message, or a message with inner exception.
 */
using System;

namespace DentalNesting;

public class DentalNestingConfigurationException : Exception
{
	public DentalNestingConfigurationException() { }
	public DentalNestingConfigurationException(string str) : base(str) { }
	/// <summary>
	/// Keeps the causing exception as InnerException so its details survive wrapping.
	/// </summary>
	public DentalNestingConfigurationException(string str, Exception exc) : base(str, exc) { }
}
