// Stand-in for the dongle (a USB licence device) and its driver, which can't be had here. No
// dongle is ever attached, so every call fails as the driver does then; nothing lets it pass.
using System;

namespace Lib.Base
{
    public static class Dongle
    {
        public static byte[] EncryptionData(string password, string token)
        {
            throw new InvalidOperationException("No dongle is attached.");
        }
    }
}
