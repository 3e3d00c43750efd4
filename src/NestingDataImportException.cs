/*
 * Defines an exception that carries a reason message and can optionally wrap the exception that
 * caused it.
 */
namespace DentalNesting;

using System;

public class NestingDataImportException : Exception
{
    public NestingDataImportException(string reason) : base(reason)
    {
    }

    public NestingDataImportException(string reason, Exception exc) : base(reason, exc)
    {
    }
}
