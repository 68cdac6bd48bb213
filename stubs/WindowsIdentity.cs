// Stand-in for System.Security.Principal.WindowsIdentity, whose User Mono leaves unimplemented
// (NotImplementedException). Compiled into the non-Windows build only; being in the program's
// own namespace it takes precedence over System.Security.Principal's. The user's name stands in
// for the SID that Program puts into its mutex and message names.
using System;

namespace Elreza.ShopPC
{
    internal sealed class WindowsIdentity
    {
        internal sealed class Identifier
        {
            public string Value { get { return Environment.UserName; } }
        }

        public static WindowsIdentity GetCurrent() { return new WindowsIdentity(); }
        public Identifier User { get { return new Identifier(); } }
    }
}
