using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Foundation.Annotations;
using NLog;

namespace Foundation.Common.Security
{
    public static class CertificateValidator
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The system's verdict: a server certificate is accepted only when the platform found no
        /// error with it. A refusal is logged on behalf of the owner.
        /// </summary>
        public static Func<X509Certificate2, X509Chain, SslPolicyErrors, bool> CreateDefaultPredicate([NotNull] Type owner)
        {
            Check.NotNull(owner, nameof(owner));

            return (certificate, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None)
                {
                    return true;
                }

                Logger.Warn("{0}: server certificate '{1}' refused: {2}.", owner.Name, certificate?.Subject, errors);
                return false;
            };
        }
    }
}
