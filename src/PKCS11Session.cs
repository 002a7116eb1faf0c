/*
 * Wraps one open PKCS#11 session on a slot and uses it to fetch a certificate and to sign with the
 * private key that shares its CKA_ID. Sign and GetCertificate both call tokenTouch first, which
 * logs the session out once a sliding PIN-cache window has lapsed; they log on again through Logon
 * when needed. Sign reads the matching certificate to pick the mechanism from its public-key
 * algorithm, then signs either directly or with a per-operation PIN, retrying once after a fresh
 * login. The loggedOn flag and the loginExpires deadline are the state these methods share.
 * Dispose logs out and then releases the session and the library.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;

namespace ViscosityTokenHelper
{
    internal class PKCS11Session : IDisposable
    {
        private readonly IPkcs11Library provider;
        private readonly ISlot slot;
        private readonly ISession session;
        /// <summary>
        /// Set by Logon and cleared by tokenTouch, Sign's reset path and the not-logged-in
        /// handlers; Dispose only logs out when it is true.
        /// </summary>
        bool loggedOn = false;
        /// <summary>
        /// Deadline for the cached login; only consulted when pinCacheSeconds is at least 1, and
        /// pushed forward on each use.
        /// </summary>
        DateTime loginExpires = DateTime.Now;
        private readonly bool privateCert;
        private readonly bool protectedAuth;
        /// <summary>
        /// The first element's bytes form the key search template in Sign and the source of
        /// ckaIdHex.
        /// </summary>
        private List<IObjectAttribute> CKA_ID;
        private readonly string ckaIdHex;
        private readonly string certificateObjectLabel;
        private readonly int pinCacheSeconds;
        private readonly string pkcs11Id;
        internal readonly string ProviderPath;
        internal HelperPkcs11.PasswordCallbackDelegate PasswordCallback { get; set; }

        #region constructor+destructor

        internal PKCS11Session(IPkcs11Library provider, string providerPath, ISlot slot, ISession session,
            List<IObjectAttribute> CKA_ID, string pkcs11Id, HelperPkcs11.PasswordCallbackDelegate passwordCallback,
            bool privateCert = false, bool protectedAuth = false, int pinCacheExpirySeconds = 0,
            string certificateObjectLabel = null)
        {
            this.provider = provider;
            this.ProviderPath = providerPath;
            this.slot = slot;
            this.session = session;
            this.CKA_ID = CKA_ID;
            // Only the first attribute of CKA_ID is used. It must be non-empty, or indexing
            // throws. The id is kept as uppercase hex without dashes, so ids read later are
            // compared in the same form.
            this.ckaIdHex = BitConverter.ToString(CKA_ID[0].GetValueAsByteArray()).Replace("-", string.Empty);
            this.certificateObjectLabel = certificateObjectLabel;
            this.pkcs11Id = pkcs11Id;
            this.PasswordCallback = passwordCallback;
            this.privateCert = privateCert;
            this.protectedAuth = protectedAuth;
            // Zero or negative values collapse to 0, which makes tokenTouch never log out, so a
            // login then lasts until Dispose.
            if (pinCacheExpirySeconds < 1) { this.pinCacheSeconds = 0; } else this.pinCacheSeconds = pinCacheExpirySeconds;
        }

        #endregion

        #region helpers

        /// <summary>
        /// Sliding expiry: with a 300 second cache, a call at 10:00:00 moves the deadline to
        /// 10:05:00, and a call after that logs out instead of extending it.
        /// </summary>
        void tokenTouch()
        {
            if (loggedOn && this.pinCacheSeconds >= 1)
            {
                if (DateTime.Now > loginExpires)
                {
                    try
                    {
                        session.Logout();
                        loggedOn = false;
                    }
                    catch (Pkcs11Exception e)
                    {
                        // A token that has already dropped the login is treated as logged out
                        // rather than as an error; any other failure propagates.
                        if (e.RV == CKR.CKR_USER_NOT_LOGGED_IN)
                            loggedOn = false;
                        else throw e;
                    }
                }
                else loginExpires = DateTime.Now.AddSeconds(this.pinCacheSeconds);
            }
        }

        /// <summary>
        /// Returns the DER bytes of the first certificate object whose CKA_ID, and label when one
        /// was configured, match this session's key; cert stays null and the result is false
        /// otherwise.
        /// </summary>
        internal bool GetCertificate(out byte[] cert)
        {
            cert = null;
            tokenTouch();

            // private objects can't be exported when the object isn't logged-on
            if (this.privateCert && !this.loggedOn) if (!Logon()) return false;

            var cert_search = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };
            // we only need the id and value of the cert for the moment
            var cert_attrs_ids = new List<CKA>
            {
                CKA.CKA_ID,
                CKA.CKA_VALUE
            };
            // The label is requested last so the id and value keep indexes 0 and 1 in the returned
            // attribute list.
            if (this.certificateObjectLabel != null)
                cert_attrs_ids.Add(CKA.CKA_LABEL);
            foreach (IObjectHandle objHandle in session.FindAllObjects(cert_search))
            {
                // An object whose attributes cannot be read is skipped and the search moves on to
                // the next certificate.
                try
                {
                    // get the id+value
                    List<IObjectAttribute> attrs = session.GetAttributeValue(objHandle, cert_attrs_ids);
                    // Ids are compared in the same dash-free uppercase hex form as ckaIdHex.
                    if (BitConverter.ToString(attrs[0].GetValueAsByteArray()).Replace("-", string.Empty) == this.ckaIdHex
                        && this.CertificateObjectLabelMatches(attrs))
                    {
                        cert = attrs[1].GetValueAsByteArray();
                        return true;
                    }
                }
                catch (Exception) { } // attrs not readable or valid
            }
            return false;
        }

        /// <summary>
        /// With no configured label every certificate matches; otherwise an absent or unreadable
        /// label attribute counts as a mismatch.
        /// </summary>
        private bool CertificateObjectLabelMatches(List<IObjectAttribute> attrs)
        {
            if (this.certificateObjectLabel == null)
                return true;
            IObjectAttribute labelAttr = HelperPkcs11.GetObjectAttribute(attrs, CKA.CKA_LABEL);
            if (labelAttr == null || labelAttr.CannotBeRead)
                return false;
            return labelAttr.GetValueAsString() == this.certificateObjectLabel;
        }

        /// <summary>
        /// Maps BCrypt hash algorithm names to PKCS#11 CKM_SHA* constants for PSS params.
        /// </summary>
        private static ICkRsaPkcsPssParams CreatePssParams(Net.Pkcs11Interop.HighLevelAPI.Factories.IMechanismParamsFactory mechanismParamsFactory, string bcrypt_hashalg, int saltlen)
        {
            // The names must be lowercase.
            switch (bcrypt_hashalg)
            {
                // The hash and the MGF1 function are always set to the same algorithm.
                case "sha1":
                    return mechanismParamsFactory.CreateCkRsaPkcsPssParams((ulong)CKM.CKM_SHA_1, (ulong)CKG.CKG_MGF1_SHA1, (ulong)saltlen);
                case "sha224":
                    return mechanismParamsFactory.CreateCkRsaPkcsPssParams((ulong)CKM.CKM_SHA224, (ulong)CKG.CKG_MGF1_SHA224, (ulong)saltlen);
                case "sha256":
                    return mechanismParamsFactory.CreateCkRsaPkcsPssParams((ulong)CKM.CKM_SHA256, (ulong)CKG.CKG_MGF1_SHA256, (ulong)saltlen);
                case "sha384":
                    return mechanismParamsFactory.CreateCkRsaPkcsPssParams((ulong)CKM.CKM_SHA384, (ulong)CKG.CKG_MGF1_SHA384, (ulong)saltlen);
                case "sha512":
                    return mechanismParamsFactory.CreateCkRsaPkcsPssParams((ulong)CKM.CKM_SHA512, (ulong)CKG.CKG_MGF1_SHA512, (ulong)saltlen);
                default:
                    // Any other name, including an uppercase one, ends the signing call with this
                    // exception.
                    throw new Exception("Hash Algorithm not supported");
            }
        }

        /// <summary>
        /// Signs data with the private key whose CKA_ID matches and returns the signature as
        /// Base64. The retry flag allows exactly one recursive pass that first logs out and logs
        /// back on.
        /// </summary>
        internal bool Sign(byte[] data, out string b64signature, string ossl_paddingalg, string bcrypt_hashalg, string saltlen, bool retry = false)
        {
            b64signature = null;
            tokenTouch();
            var search = new List<IObjectAttribute>();
            search.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
            search.Add(session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, CKA_ID[0].GetValueAsByteArray()));
            // A reset logout failure is ignored, because the goal is only to start the next Logon
            // from a clean state.
            if (retry) // reset session
            {
                try
                {
                    session.Logout();
                    this.loggedOn = false;
                }
                catch (Exception) { }
                if (!Logon()) return false;
            }
            List<IObjectHandle> privateKeyHandles = session.FindAllObjects(search);
            // Private keys can be hidden until login, so an empty result triggers one retry with a
            // new login; an empty result on the retry returns false.
            if (privateKeyHandles.Count < 1) // no private keys, logon again
            {
                return !retry && Sign(data, out b64signature, ossl_paddingalg, bcrypt_hashalg, saltlen, retry: true);
            }
            IObjectHandle privKeyHandle = privateKeyHandles[0];
            try
            {
                List<IObjectAttribute> pkattrs = session.GetAttributeValue(privKeyHandle, new List<CKA> { CKA.CKA_ID });
                string keyCkaIdHex = BitConverter.ToString(pkattrs[0].GetValueAsByteArray()).Replace("-", string.Empty);
                // When the ids differ, nothing is signed and the method falls through to return
                // false.
                if (keyCkaIdHex == this.ckaIdHex)
                {
                    byte[] rawCert;
                    // The certificate's public key decides the mechanism, because the key handle
                    // alone does not tell which algorithm to use here.
                    if (!this.GetCertificate(out rawCert)) return false; // shouldn't happen, no cert, no sig
                    using var cert = new X509Certificate2(rawCert);
                    PublicKey publicKey = cert.PublicKey;
                    var CK_mechtype = CKM.CKM_RSA_PKCS;
                    IMechanismParams mechanismParams = null;
                    // One OID selects ECDSA and another selects DSA; the RSA OID selects a
                    // mechanism from the padding name, and any other key type throws
                    // CKR_MECHANISM_INVALID.
                    if (publicKey.Oid.Value == "1.2.840.10045.2.1") CK_mechtype = CKM.CKM_ECDSA;
                    else if (publicKey.Oid.Value == "1.2.840.113549.1.1.1")
                    {
                        if (ossl_paddingalg == "RSA_NO_PADDING") CK_mechtype = CKM.CKM_RSA_X_509;
                        else if(ossl_paddingalg=="RSA_PKCS1_PSS_PADDING")
                        {
                            CK_mechtype = CKM.CKM_RSA_PKCS_PSS;
                            // Unless saltlen is max or auto, the salt length equals the digest
                            // length; any other saltlen text also ends up here.
                            int cksaltlen = data.Length;
                            if (saltlen == "max" || saltlen == "auto")
                            {
                                //calculate maximum salt length as per RFC4055
                                int modbits = publicKey.Key.KeySize;
                                int htlen = data.Length; //hash length
                                // For a 2048-bit modulus and a 32-byte digest: (2047 + 7) / 8 =
                                // 256, then 256 - 32 - 2 = 222 salt bytes. A non-positive result
                                // keeps the digest length.
                                int maxsaltlen = ((modbits - 1 + 7) / 8) - htlen - 2;
                                if (maxsaltlen > 0) cksaltlen = maxsaltlen;
                            }
                            mechanismParams = CreatePssParams(slot.Factories.MechanismParamsFactory, bcrypt_hashalg, cksaltlen);
                        }
                        else CK_mechtype = CKM.CKM_RSA_PKCS;
                    }
                    else if (publicKey.Oid.Value == "1.2.840.10040.4.1") CK_mechtype = CKM.CKM_DSA;
                    else throw new Pkcs11Exception("Viscosity_Sign", CKR.CKR_MECHANISM_INVALID);
                    ITokenInfo tokenInfo = slot.GetTokenInfo();
                    // If this attribute cannot be read, it counts as false and the plain Sign call
                    // below is used.
                    var always_auth = GetCkaAlwaysAuthenticate(privKeyHandle);
                    IMechanism mechanism = mechanismParams == null
                        ? session.Factories.MechanismFactory.Create(CK_mechtype)
                        : session.Factories.MechanismFactory.Create(CK_mechtype, mechanismParams);
                    byte[] data_signed;
                    // A key with CKA_ALWAYS_AUTHENTICATE needs a PIN with each signature; on a
                    // protected-auth slot the PIN is passed as null, as in Logon.
                    if (always_auth && tokenInfo.TokenFlags.LoginRequired && this.protectedAuth)
                    {
                        byte[] pin = null;
                        data_signed = session.Sign(mechanism, privKeyHandle, pin, data);
                    }
                    else if (always_auth && tokenInfo.TokenFlags.LoginRequired)
                        data_signed = SignWithInteractivePassword(mechanism, privKeyHandle, data, this.PasswordCallback, true);
                    else
                        data_signed = session.Sign(mechanism, privKeyHandle, data);

                    // A null result means the password prompt was cancelled or left empty, and the
                    // method returns false.
                    if (data_signed != null)
                    {
                        b64signature = Convert.ToBase64String(data_signed);
                        return true;
                    }
                }
            }
            catch (Pkcs11Exception e)
            {
                // A lapsed login gets one retry; on the retry, or for any other return value, the
                // exception propagates.
                if (e.RV == CKR.CKR_USER_NOT_LOGGED_IN && !retry)
                {
                    loggedOn = false;
                    return Sign(data, out b64signature, ossl_paddingalg, bcrypt_hashalg, saltlen, retry: true);
                }
                else throw e;
            }
            catch (Exception e) { throw e; }
            return false;
        }
        
        /// <summary>
        /// Prompts for a PIN and signs with it, looping while the token reports CKR_PIN_INCORRECT.
        /// It returns null when there is no callback or the callback returns an empty PIN, and
        /// rethrows other errors.
        /// </summary>
        internal byte[] SignWithInteractivePassword(IMechanism mechanism, IObjectHandle hObj, byte[] data, HelperPkcs11.PasswordCallbackDelegate passwordCallback, bool disconnectOnCancel = true)
        {
            ITokenInfo tokenInfo = slot.GetTokenInfo();
            bool pin_incorrect = false;
            while (true)
            {
                try
                {
                    string pin = null;
                    string reason = null;

                    if (pin_incorrect)
                    {
                        // Token info is re-read after a failure so the final-try and low-count
                        // warnings reflect the token's current counters.
                        tokenInfo = slot.GetTokenInfo();

                        reason = "Previous PKCS#11 login failed. The password was incorrect.";
                        if (tokenInfo.TokenFlags.UserPinFinalTry)
                            reason += Environment.NewLine + "WARNING: An incorrect password will lock this token!";
                        else if (tokenInfo.TokenFlags.UserPinCountLow)
                            reason += Environment.NewLine + "WARNING: You have a limited number of tries left before this token becomes locked.";
                    }

                    // The token label and the reason text go to the callback, which also receives
                    // disconnectOnCancel.
                    pin = passwordCallback != null ? passwordCallback(tokenInfo.Label, reason, disconnectOnCancel) : null;
                    if (string.IsNullOrEmpty(pin))
                        return null;

                    return session.Sign(mechanism, hObj, pin, data);
                }
                catch (Pkcs11Exception e)
                {
                    if (e.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        pin_incorrect = true;
                    }
                    else throw e;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        private bool GetCkaAlwaysAuthenticate(IObjectHandle privKeyHandle)
        {
            try // Not all PKCS#11 libraries allow to read CKA_ALWAYS_AUTHENTICATE
            {
                var attrList = new List<CKA> { CKA.CKA_ALWAYS_AUTHENTICATE };

                // Execute query
                List<IObjectAttribute> attributes = this.session.GetAttributeValue(privKeyHandle, attrList);

                // Any failure, including an empty attribute list, is caught below and treated as
                // not required.
                return attributes[0].GetValueAsBool();
            }
            catch { return false; }
        }

        /// <summary>
        /// Logs the user on by the method the slot calls for and returns whether the session is
        /// usable. When the token needs no login, it returns true without setting loggedOn.
        /// </summary>
        private bool Logon()
        {
            ITokenInfo tokenInfo = slot.GetTokenInfo();

            if (tokenInfo.TokenFlags.LoginRequired && this.protectedAuth)
            {
                byte[] pin = null;
                try
                {
                    // A null PIN asks the library to log in without passing a PIN from the
                    // application.
                    session.Login(CKU.CKU_USER, pin);
                    loggedOn = true;
                }
                catch (Pkcs11Exception e) { if (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN) loggedOn = true; else throw e; }
            }
            else if (tokenInfo.TokenFlags.LoginRequired) loggedOn = HelperPkcs11.LogonInteractive(slot, session, this.PasswordCallback, true);
            else return true; // no login required
            // The cache deadline starts only after a successful login, and only when caching is
            // enabled.
            if (loggedOn && this.pinCacheSeconds > 0) 
                this.loginExpires = DateTime.Now.AddSeconds(this.pinCacheSeconds);
            return loggedOn;
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Runs its cleanup once. Logout errors are ignored so that the session and the library are
        /// still disposed, in that order.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try { if (this.loggedOn) this.session.Logout(); } // is not logged in
                    catch (Exception) { }
                    this.session.Dispose();
                    this.provider.Dispose();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
        }
        #endregion
    }
}
