// Stand-in for the Aladdin HASP dongle library, written for this project: there is no dongle here,
// so Login never succeeds and the program's dongle check (Encryption.jiami) refuses to start it.
using System;

namespace Aladdin.HASP
{
    public enum HaspStatus
    {
        StatusOk = 0,
        HaspNotFound = 7,
    }

    public class HaspFeature
    {
        public static HaspFeature FromFeature(int feature)
        {
            return new HaspFeature();
        }
    }

    public class Hasp : IDisposable
    {
        public Hasp(HaspFeature feature)
        {
        }

        public HaspStatus Login(string vendorCode, string scope)
        {
            return HaspStatus.HaspNotFound;
        }

        public HaspStatus Logout()
        {
            return HaspStatus.StatusOk;
        }

        public void Dispose()
        {
        }
    }
}
