/*
 * An exception type whose constructors pass an optional message and an optional inner cause
 * unchanged to the base Exception.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    public class SHA1EncryptionNotSupportedException : Exception
    {
        public SHA1EncryptionNotSupportedException()
        {
        }

        public SHA1EncryptionNotSupportedException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException, so the underlying failure is preserved.
        /// </summary>
        public SHA1EncryptionNotSupportedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
