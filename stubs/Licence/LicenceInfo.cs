// Stand-in for the maker's licence key: LicenceInfo.PublicKey is the maker's RSA public key, which cannot be had.
// It holds no usable key, so ILicenceNX.SetLicence (TCommonRootStructure) refuses every licence.
using System.Security.Cryptography;

namespace Zenlelio.DortaRa.InvoluteNX.Common.Licence
{
    public static class LicenceInfo
    {
        public static RSAParameters PublicKey => new RSAParameters();
    }
}
