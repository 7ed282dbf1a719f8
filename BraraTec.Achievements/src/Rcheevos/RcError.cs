/*
 * Result codes where zero means success and every failure is negative, so a caller can test for
 * any error with result < 0.
 */
namespace BraraTec.Achievements.Rcheevos;

internal enum RcError
{
    /// <summary>
    /// Ok is zero, which is also default(RcError), so an uninitialized result reads as success.
    /// </summary>
    Ok = 0,

    /* parse errors */
    InvalidFuncOperand = -1,
    InvalidMemoryOperand = -2,
    InvalidConstOperand = -3,
    InvalidFpOperand = -4,
    InvalidConditionType = -5,
    InvalidOperator = -6,
    InvalidRequiredHits = -7,
    DuplicatedStart = -8,
    DuplicatedCancel = -9,
    DuplicatedSubmit = -10,
    DuplicatedValue = -11,
    DuplicatedProgress = -12,
    MissingStart = -13,
    MissingCancel = -14,
    MissingSubmit = -15,
    MissingValue = -16,
    InvalidLboardField = -17,
    MissingDisplayString = -18,
    OutOfMemory = -19,
    InvalidValueFlag = -20,
    MissingValueMeasured = -21,
    MultipleMeasured = -22,
    InvalidMeasuredTarget = -23,
    InvalidComparison = -24,

    /// <summary>
    /// The parse-error group ends at -24; codes from -25 down to -40 fall outside that group.
    /// </summary>
    InvalidState = -25,
    InvalidJson = -26,
    ApiFailure = -27,
    LoginRequired = -28,
    NoGameLoaded = -29,
    HardcoreDisabled = -30,
    Aborted = -31,
    NoResponse = -32,
    AccessDenied = -33,
    InvalidCredentials = -34,
    ExpiredToken = -35,
    InsufficientBuffer = -36,
    InvalidVariableName = -37,
    UnknownVariableName = -38,
    NotFound = -39,
    InvalidValue = -40,
}
