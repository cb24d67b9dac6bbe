/*
 * Lists the possible outcomes of one login or two-factor authentication step.
 */
namespace QualaTec.Core.Auth;

public enum AuthStep
{
    Success,
    NeedTwoFactor,
    InvalidCredentials,
    InvalidOtp,
    NetworkError,
    Error
}
