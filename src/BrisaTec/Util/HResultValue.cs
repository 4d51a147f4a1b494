/*
 * Names signed 32-bit HRESULT codes, so they compare directly with the int HResult that .NET
 * exceptions carry.
 */
namespace BrisaTec.Util
{
    // https://docs.microsoft.com/en-us/dotnet/api/system.runtime.interopservices.marshal.throwexceptionforhr
    // https://docs.microsoft.com/en-us/windows/win32/seccrypto/common-hresult-values
    public enum HResultValue : int
    {
        OK = 0, // S_OK
        SharingViolation = -2147024864,
    }
}
