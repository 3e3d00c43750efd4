// Replacement for DentalBaseDotNet's RetVal result-code enum (the maker's library): the values the module uses.
namespace DentalBaseDotNet
{
    // Success is 0 under all four spellings: the module tests results with == OK, == Success, == S_OK, == Ok,
    // != default(RetVal) and == 0. Failures are negative, "success, but" codes positive.
    public enum RetVal
    {
        OK = 0,
        Ok = 0,
        S_OK = 0,
        Success = 0,

        OK_NO_WORK_NEEDED = 1,
        NothingTodo = 2,
        NOTHING_TO_DO = 3,
        ModifiedFromLastSave = 4,

        ERROR = -1,
        NO_SUCCESS = -2,
        CANCELLED = -3,
        AccessDenied = -4,
        UNKNOWN_ERROR = -5,
        UNEXPECTED_RESULT = -6,
        FILE_ACCESS_ERROR = -7,
        NOT_SUPPORTED = -8,
        ALREADY_EXISTS = -9,
        DENTAL_IS_DELETED = -10,
        DENTAL_IS_TEMP_HIDDEN = -11,
    }
}
