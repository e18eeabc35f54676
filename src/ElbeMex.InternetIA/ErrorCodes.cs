/*
 * Numeric error codes placed in ErrorCode of hub responses and sign-challenge exceptions so the
 * browser caller can tell failure causes apart.
 */
namespace ElbeMex.InternetIA
{
    public class ErrorCodes
    {
        public static readonly uint ERR_INTERNAL_IN_CM = 1;
        public static readonly uint ERR_TIMEDOUT_IN_CM = 2;
        public static readonly uint ERR_NO_IA = 3;
        public static readonly uint ERR_ACCESS_DENIED = 4;
        public static readonly uint ERR_CMS_INPROGRESS = 5;
        public static readonly uint ERR_SIGNCHALLENGE_INPROGRESS = 6;
    }
}
