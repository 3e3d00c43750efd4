/*
 * Result codes of running the CNC module: zero is Unknown, one is Ok, and 2 to 14 name specific
 * failures or invocation kinds. CNCModule_OtherErrorCodeBase equals 1000*1000, that is 1,000,000,
 * a base far above the named codes.
 */
using System;

namespace DentalNesting
{
    [Serializable]
    public enum NestingRunCNCRetVal
    {
        Unknown = 0,

        CNCModule_Ok = 1,
        CNCModule_InvaldRoutine = 2,
        CNCModule_InitializationError = 3,
        CNCModule_InternalError = 4,
        CNCModule_ParameterError = 5,
        CNCModule_CouldNotBeFound = 6,
        CNCModule_InteropInvoked = 7,
        CNCModule_CommandLineInvoked = 8,
        CNCModule_InteropError = 9,
        CNCModule_CommunicationError = 10,
        CNCModule_CallbackFunctionError = 11,
        CNCModule_UserBreak = 12,
        CNCModule_DataExportError = 13,
        CNCModule_ProcessEndedWithSuccessButOutputFileMissing = 14,

        CNCModule_OtherErrorCodeBase = 1000*1000,
    }
}
