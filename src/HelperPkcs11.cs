/*
 * Finds X.509 certificates on PKCS#11 tokens and opens a session on the token that holds a chosen
 * certificate. A certificate ID, either a pkcs11: URI or a legacy slash-separated string, is
 * parsed into PKCS11CertificateId, whose Matches methods filter each loaded provider library,
 * slot, token and certificate object in turn. GetCertificateList walks every provider and slot and
 * returns URI IDs built by GeneratePkcs11UriId, which ParsePkcs11CertificateId accepts back.
 * FindPKCS11Session gives the loaded library and open read-only session of the first match to a
 * PKCS11Session, and LogonInteractive drives PIN prompts through a caller-supplied callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace ViscosityTokenHelper
{
    internal class HelperPkcs11
    {
        /// <summary>
        /// Characters that Pkcs11EscapeString rewrites as \xHH; '/' is among them, so an escaped
        /// field never contains the separator DecodeLegacyPkcs11ID splits on.
        /// </summary>
        private const string pkcs11InvalidChars = "\\/\"'%&#@!?$* <>{}[]()`|:;,.+-";

        /// <summary>
        /// Asked for a PIN for the given token label, with an error text (null on a first attempt)
        /// and whether cancelling should disconnect; LogonInteractive treats a null or empty return
        /// as cancel.
        /// </summary>
        internal delegate string PasswordCallbackDelegate(string tokenName, string error, bool disconnectOnCancel);

        /// <summary>
        /// Target of a lookup. Built from a URI, every match is delegated to Pkcs11UriUtils against
        /// that URI; built from a legacy ID, any library and slot match, the token must equal all
        /// four stored fields, and the certificate must carry the same CKA_ID bytes.
        /// </summary>
        internal class PKCS11CertificateId
        {
            private readonly Pkcs11Uri uri;
            private readonly bool isUri;

            internal readonly string ManufacturerId;
            internal readonly string Model;
            internal readonly string SerialNumber;
            internal readonly string TokenLabel;
            internal readonly byte[] CkaId;
            internal readonly string CkaIdHex;
            internal readonly string ObjectLabel;

            internal PKCS11CertificateId(string manufacturerId, string model, string serialNumber, string tokenLabel, byte[] ckaId, string objectLabel = null, Pkcs11Uri uri = null)
            {
                this.ManufacturerId = manufacturerId;
                this.Model = model;
                this.SerialNumber = serialNumber;
                this.TokenLabel = tokenLabel;
                this.CkaId = ckaId;
                // Uppercase hex with no separators: bytes {0x0A, 0x1B} give "0A-1B" from
                // BitConverter, then "0A1B".
                this.CkaIdHex = BitConverter.ToString(ckaId).Replace("-", string.Empty);
                this.ObjectLabel = objectLabel;
                this.uri = uri;
                this.isUri = (uri != null);
            }

            internal bool MatchesLibrary(ILibraryInfo libraryInfo)
            {
                return !this.isUri || Pkcs11UriUtils.Matches(this.uri, libraryInfo);
            }

            internal bool MatchesSlot(ISlotInfo slotInfo)
            {
                return !this.isUri || Pkcs11UriUtils.Matches(this.uri, slotInfo);
            }

            /// <summary>
            /// Legacy matching is exact string equality on the token info fields, so any difference
            /// in one field skips the token.
            /// </summary>
            internal bool MatchesToken(ITokenInfo tokenInfo)
            {
                return this.isUri
                    ? Pkcs11UriUtils.Matches(this.uri, tokenInfo)
                    : tokenInfo.ManufacturerId == this.ManufacturerId &&
                      tokenInfo.Model == this.Model &&
                      tokenInfo.SerialNumber == this.SerialNumber &&
                      tokenInfo.Label == this.TokenLabel;
            }

            /// <summary>
            /// Names the attributes FindPKCS11Session reads from each certificate object, so it
            /// must cover what MatchesCertificateObject compares. A URI ID with an object label
            /// yields [CKA_CLASS, CKA_ID, CKA_LABEL]; a legacy ID, which ParsePkcs11CertificateId
            /// builds without a label, yields just [CKA_ID].
            /// </summary>
            internal List<CKA> GetCertificateAttributeTypes()
            {
                List<CKA> types = new List<CKA>
                {
                    CKA.CKA_ID
                };

                if (isUri)
                    types.Insert(0, CKA.CKA_CLASS);

                if (this.ObjectLabel != null)
                    types.Add(CKA.CKA_LABEL);

                return types;
            }

            /// <summary>
            /// A legacy match needs a readable CKA_ID equal byte for byte to CkaId; a missing or
            /// unreadable attribute gives false instead of throwing.
            /// </summary>
            internal bool MatchesCertificateObject(List<IObjectAttribute> objectAttributes)
            {
                return isUri
                    ? Pkcs11UriUtils.Matches(this.uri, objectAttributes)
                    : GetObjectAttribute(objectAttributes, CKA.CKA_ID) is IObjectAttribute value &&
                      !value.CannotBeRead &&
                      value.GetValueAsByteArray().SequenceEqual(this.CkaId);
            }
        }

        /// <summary>
        /// One certificate found in a slot by GetCertificateList, kept with its raw bytes so the
        /// reply can return them as base64.
        /// </summary>
        private class CertificateListEntry
        {
            internal readonly string Id;
            internal readonly byte[] CertificateData;
            internal readonly X509Certificate2 Certificate;
            /// <summary>
            /// Set during the issuer pass of GetCertificateList; entries marked true are left out
            /// of the returned list.
            /// </summary>
            internal bool IsIssuer;

            internal CertificateListEntry(string id, byte[] certificateData, X509Certificate2 certificate)
            {
                this.Id = id;
                this.CertificateData = certificateData;
                this.Certificate = certificate;
            }
        }

        /// <summary>
        /// Returns a PKCS11Session for the first provider, slot, token and certificate matching
        /// pkcs11Id, or null if none does. Providers are tried in list order, and a malformed ID
        /// throws "Invalid PKCS11 ID" before any library is loaded. Errors are appended to logs,
        /// when given, and the search moves on.
        /// </summary>
        internal static PKCS11Session FindPKCS11Session(List<TokenProviderInfo> providers, string pkcs11Id, PasswordCallbackDelegate passwordCallback, int pinCacheSeconds, List<string> logs)
        {
            PKCS11CertificateId certificateId = ParsePkcs11CertificateId(pkcs11Id);
            Pkcs11InteropFactories interopFactories = new Pkcs11InteropFactories();

            foreach (TokenProviderInfo info in providers)
            {
                IPkcs11Library pkcs11Library = null;
                // Ownership flag: cleared only when the library passes to the returned
                // PKCS11Session, so the finally block disposes every library that gave no match,
                // on the continue paths too.
                var doDispose = true;
                try
                {
                    // Surrounding double quotes are trimmed from the stored path, so a path saved
                    // as "mod.so" with its quotes loads mod.so.
                    pkcs11Library = interopFactories.Pkcs11LibraryFactory.LoadPkcs11Library(interopFactories, info.Path.Trim(new char[] { '"' }), AppType.MultiThreaded, InitType.WithFunctionList);

                    Thread.Sleep(20);

                    // Get a list of all available slots
                    try
                    {
                        if (!certificateId.MatchesLibrary(pkcs11Library.GetInfo()))
                            continue;

                        foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                        {
                            if (!certificateId.MatchesSlot(slot.GetSlotInfo()))
                                continue;

                            ITokenInfo tokenInfo = slot.GetTokenInfo();

                            if (!certificateId.MatchesToken(tokenInfo))
                                continue;

                            // Open RO session
                            ISession session = slot.OpenSession(SessionType.ReadOnly);
                            // No login happens here, because PIN entry is left to PKCS11Session.
                            bool certificateFound = false;
                            List<IObjectAttribute> ckaId = null;

                            List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                            {
                                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                            };
                            // The search template already limits objects to certificates; only the
                            // attributes needed for matching are read from each one.
                            List<CKA> attributeTypes = certificateId.GetCertificateAttributeTypes();

                            foreach (IObjectHandle foundCert in session.FindAllObjects(searchTemplate))
                            {
                                // A failure reading one object skips just that object, so one
                                // unreadable certificate does not end the search on this token.
                                try
                                {
                                    List<IObjectAttribute> attributes = session.GetAttributeValue(foundCert, attributeTypes);

                                    // The first matching object wins; later certificates are not
                                    // examined.
                                    if (certificateId.MatchesCertificateObject(attributes))
                                    {
                                        ckaId = new List<IObjectAttribute>()
                                        {
                                            GetObjectAttribute(attributes, CKA.CKA_ID)
                                        };
                                        certificateFound = true;
                                        break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Just ignore no matter what
                                }
                            }

                            // A token that matched but holds no matching certificate has its
                            // session closed, and the slot loop goes on, so a later slot can still
                            // match.
                            if (!certificateFound)
                                // Close the session
                                session.CloseSession();
                            else
                            {
                                // The path given is the trimmed one the library was loaded from.
                                PKCS11Session pkcs11 = new PKCS11Session(pkcs11Library, info.Path.Trim(new char[] { '"' }), slot, session, ckaId, pkcs11Id, passwordCallback, info.CertPrivate, info.ProtectedAuth, pinCacheSeconds, certificateId.ObjectLabel);
                                doDispose = false;
                                return pkcs11;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures after loading are logged here; the finally block then disposes
                        // the library and the next provider is tried.
                        logs?.Add(e.Message);
                    }
                }
                catch (Exception e)
                {
                    // Reached when loading the library fails, since later failures are caught by
                    // the inner handler.
                    logs?.Add(e.Message);
                    continue;
                }
                finally
                {
                    // Dispose errors are swallowed so one module cannot stop the search of the
                    // remaining providers.
                    if (doDispose)
                    {
                        try
                        {
                            if (null != pkcs11Library) pkcs11Library.Dispose();
                        }
                        catch (Exception)
                        {
                            // Just ignore it
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Lists certificates from every token-bearing slot of every provider, leaving out those
        /// that are issuers of another certificate in the same slot. A provider that fails to load
        /// or errors partway is logged, and certificates already added from its earlier slots stay
        /// in the result.
        /// </summary>
        internal static List<TokenCertificateInfo> GetCertificateList(List<TokenProviderInfo> providers, PasswordCallbackDelegate passwordCallback, List<string> logs)
        {
            List<TokenCertificateInfo> certList = new List<TokenCertificateInfo>();
            Pkcs11InteropFactories interopFactories = new Pkcs11InteropFactories();

            foreach (TokenProviderInfo info in providers)
            {
                try
                {
                    using (var pkcs11Library = interopFactories.Pkcs11LibraryFactory.LoadPkcs11Library(interopFactories, info.Path.Trim(new char[] { '"' }), AppType.MultiThreaded, InitType.WithFunctionList))
                    {
                        Thread.Sleep(20);

                        // Get list of all available slots
                        foreach (ISlot slot in pkcs11Library.GetSlotList(SlotsType.WithTokenPresent))
                        {
                            ITokenInfo tokenInfo = slot.GetTokenInfo();
                            List<CertificateListEntry> providerCerts = new List<CertificateListEntry>();
                            using (var session = slot.OpenSession(SessionType.ReadOnly))
                            {
                                bool loggedIn = false;
                                // Providers flagged CertPrivate keep certificates hidden until
                                // login, so a login is attempted before the search.
                                if (info.CertPrivate)
                                {
                                    if (info.ProtectedAuth)
                                    {
                                        // A null PIN asks the token to authenticate through its
                                        // own protected authentication path, as PKCS#11 defines
                                        // for C_Login.
                                        byte[] pin = null;
                                        try
                                        {
                                            session.Login(CKU.CKU_USER, pin);
                                        }
                                        catch (Exception e)
                                        {
                                            logs?.Add(e.Message + " \"" + info.Path + "\"");
                                            // A failed protected-path login skips this slot: the
                                            // session is disposed and the slot loop moves on
                                            // without listing its certificates.
                                            continue;
                                        }
                                        loggedIn = true;
                                    }
                                    else
                                    {
                                        // disconnectOnCancel is false because this is only a
                                        // listing; if the user cancels, loggedIn stays false and
                                        // the search still runs, returning what the token shows
                                        // without login.
                                        loggedIn = LogonInteractive(slot, session, passwordCallback, false);
                                    }
                                }

                                try
                                {
                                    List<IObjectAttribute> searchTemplate = new List<IObjectAttribute>()
                                    {
                                        session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                                    };

                                    foreach (IObjectHandle certificate in session.FindAllObjects(searchTemplate))
                                    {
                                        try
                                        {
                                            // CKA_ID and CKA_VALUE are requested in this order,
                                            // and listAttributes[0] and [1] below rely on it.
                                            List<IObjectAttribute> listAttributes = session.GetAttributeValue(certificate,
                                                new List<CKA>()
                                                {
                                                    CKA.CKA_ID,
                                                    CKA.CKA_VALUE
                                                });
                                            byte[] ckaId = listAttributes[0].GetValueAsByteArray();
                                            // The label is fetched separately so a certificate
                                            // without a readable label still gets an ID, only
                                            // without the object attribute.
                                            string id = GeneratePkcs11UriId(tokenInfo, ckaId, GetObjectLabel(session, certificate));
                                            byte[] value = listAttributes[1].GetValueAsByteArray();
                                            // CKA_VALUE holds the encoded certificate; a value
                                            // that fails to parse throws, and the empty catch
                                            // drops only this object.
                                            X509Certificate2 x509Cert = new X509Certificate2(value);
                                            providerCerts.Add(new CertificateListEntry(id, value, x509Cert));
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                finally
                                {
                                    try
                                    {
                                        // Logout runs only after a successful login, and its
                                        // errors are ignored so they cannot discard certificates
                                        // already read.
                                        if (loggedIn)
                                            session.Logout();
                                    }
                                    catch (Exception)
                                    { /* ignore it */ }
                                }
                            }

                            // Fingerprinting of issuer certificates to help the user know which
                            // certificates are not client certs (eg. issuing CAs)
                            if (providerCerts.Count > 1)
                            {
                                // Each certificate's chain is built with revocation checks off and
                                // no extra store, so issuers are found only where chain building
                                // can locate them. Any element after the leaf whose thumbprint
                                // equals another certificate from this slot marks that one as
                                // issuer: with user certificate U and CA C on one token, if U's
                                // chain is U then C, C is marked and only U is returned.
                                // Candidates already marked are skipped.
                                foreach (CertificateListEntry cert in providerCerts)
                                {
                                    foreach (CertificateListEntry issuerCandidate in providerCerts)
                                    {
                                        if (cert != issuerCandidate && !issuerCandidate.IsIssuer)
                                        {
                                            try
                                            {
                                                X509Chain chain = new X509Chain();
                                                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                                chain.Build(cert.Certificate);
                                                // Element 0 is the certificate itself, so the search
                                                // starts at 1 and a one-element chain marks nothing.
                                                if (chain.ChainElements.Count > 1)
                                                {
                                                    for (int i = 1; i < chain.ChainElements.Count; i++)
                                                    {
                                                        if (chain.ChainElements[i].Certificate.Thumbprint == issuerCandidate.Certificate.Thumbprint)
                                                        {
                                                            issuerCandidate.IsIssuer = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                logs?.Add(e.Message);
                                            }
                                        }
                                    }
                                }
                            }
                            // The base64 is taken from the raw bytes read from the token, not
                            // re-encoded from the parsed X509Certificate2.
                            certList.AddRange(providerCerts.Where(p => !p.IsIssuer).Select(p => new TokenCertificateInfo { Id = p.Id, Certificate = Convert.ToBase64String(p.CertificateData) }).ToList());
                        }
                    }
                }
                catch (Exception e)
                {
                    logs?.Add(e.Message);
                }
            }

            return certList;
        }

        /// <summary>
        /// Prompts until the token accepts a PIN. Returns false when the callback is absent or
        /// returns null or empty, and true after a successful login or when the user is already
        /// logged in; any other failure propagates to the caller.
        /// </summary>
        internal static bool LogonInteractive(ISlot slot, ISession session, PasswordCallbackDelegate passwordCallback, bool disconnectOnCancel = true)
        {
            ITokenInfo tokenInfo = slot.GetTokenInfo();
            bool isRetry = false;

            while (true)
            {
                try
                {
                    string error = null;
                    if (isRetry)
                    {
                        // Token info is re-read on each retry because the PIN-count flags can
                        // change after a failed attempt.
                        tokenInfo = slot.GetTokenInfo();
                        error = "Previous PKCS#11 login failed. The password was incorrect.";
                        // The final-try warning takes precedence over the count-low one, so at
                        // most one warning is added.
                        if (tokenInfo.TokenFlags.UserPinFinalTry)
                            error += Environment.NewLine + "WARNING: An incorrect password will lock this token!";
                        else if (tokenInfo.TokenFlags.UserPinCountLow)
                            error += Environment.NewLine + "WARNING: You have a limited number of tries left before this token becomes locked.";
                    }

                    string pin = passwordCallback?.Invoke(tokenInfo.Label, error, disconnectOnCancel);
                    if (string.IsNullOrEmpty(pin))
                    {
                        return false;
                    }
                    session.Login(CKU.CKU_USER, pin);
                }
                catch (Pkcs11Exception ex)
                {
                    // Only CKR_PIN_INCORRECT leads to another prompt; any other return value
                    // except already-logged-in ends the loop by throwing.
                    if (ex.RV == CKR.CKR_PIN_INCORRECT)
                    {
                        isRetry = true;
                    }
                    else if (ex.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                    {
                        // No problem - fallthrough
                        break;
                    }
                    else
                    {
                        throw ex;
                    }
                    continue;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                break;
            }

            return true;
        }

        /// <summary>
        /// A pkcs11: prefix, matched case-insensitively, selects URI parsing; anything else, null
        /// included, goes to the legacy decoder. Every failure surfaces as the same "Invalid PKCS11
        /// ID" exception.
        /// </summary>
        internal static PKCS11CertificateId ParsePkcs11CertificateId(string pkiId)
        {
            try
            {
                // Check if it is a standard PKCS#11 URI ID
                if (!string.IsNullOrEmpty(pkiId) &&
                    pkiId.StartsWith("pkcs11:", StringComparison.OrdinalIgnoreCase))
                {
                    return ParsePkcs11UriCertificateId(pkiId);
                }

                // If is is not standard URI ID, then it may be legacy ID
                string manId;
                string model;
                string serial;
                string label;
                string ckaId;
                // The legacy form is manufacturer/model/serial/label/ckaId with a hex CKA_ID, so
                // "M/X/42/T/0A1B" yields CKA_ID bytes {0x0A, 0x1B}; ObjectLabel stays null on this
                // path.
                DecodeLegacyPkcs11ID(pkiId, out manId, out model, out serial, out label, out ckaId);
                return new PKCS11CertificateId(manId, model, serial, label, HexStringToBytes(ckaId));
            }
            catch (Exception)
            {
                throw new Exception("Invalid PKCS11 ID");
            }
        }

        /// <summary>
        /// Accepts a URI only if it names manufacturer, model, serial, token and a non-empty id,
        /// has no unrecognized path attributes, and gives either no type or CKO_CERTIFICATE. The
        /// optional object attribute becomes ObjectLabel.
        /// </summary>
        private static PKCS11CertificateId ParsePkcs11UriCertificateId(string pkiId)
        {
            Pkcs11Uri uri = new Pkcs11Uri(pkiId, false);

            if (uri.UnknownPathAttributes.Count > 0)
                throw new Exception("Invalid PKCS11 ID");

            if (uri.Manufacturer == null || uri.Model == null || uri.Serial == null ||
                uri.Token == null || uri.Id == null || uri.Id.Length == 0)
                throw new Exception("Invalid PKCS11 ID");

            if (uri.Type.HasValue && uri.Type.Value != CKO.CKO_CERTIFICATE)
                throw new Exception("Invalid PKCS11 ID");

            return new PKCS11CertificateId(uri.Manufacturer, uri.Model, uri.Serial, uri.Token, uri.Id, uri.Object, uri);
        }

        /// <summary>
        /// Two hex digits per byte, so "0A1B" gives {0x0A, 0x1B}; null, empty or odd-length input
        /// throws, and a non-hex pair makes Convert.ToByte throw.
        /// </summary>
        private static byte[] HexStringToBytes(string hex)
        {
            if (hex == null || hex.Length == 0 || (hex.Length % 2) != 0)
                throw new Exception("Invalid PKCS11 ID");

            byte[] bytes = new byte[hex.Length / 2];

            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

            return bytes;
        }

        internal static IObjectAttribute GetObjectAttribute(List<IObjectAttribute> objectAttributes, CKA type)
        {
            return objectAttributes.FirstOrDefault(attr => attr.Type == (ulong)type);
        }

        /// <summary>
        /// Builds the ID returned by GetCertificateList from the token's info, CKO_CERTIFICATE and
        /// the raw CKA_ID, so it carries every attribute ParsePkcs11UriCertificateId requires.
        /// </summary>
        private static string GeneratePkcs11UriId(ITokenInfo tokenInfo, byte[] ckaId, string objectLabel = null)
        {
            Pkcs11UriBuilder builder = new Pkcs11UriBuilder(false);
            builder.Manufacturer = tokenInfo.ManufacturerId;
            builder.Model = tokenInfo.Model;
            builder.Serial = tokenInfo.SerialNumber;
            builder.Token = tokenInfo.Label;
            builder.Type = CKO.CKO_CERTIFICATE;
            builder.Id = ckaId;

            // With no label the URI has no object attribute, so a parsed ID gets a null
            // ObjectLabel and CKA_LABEL is not read when matching.
            if (!string.IsNullOrEmpty(objectLabel))
                builder.Object = objectLabel;

            return builder.ToString();
        }

        /// <summary>
        /// Returns null when the label is missing, unreadable or the request fails, so a label
        /// problem never drops a certificate.
        /// </summary>
        private static string GetObjectLabel(ISession session, IObjectHandle hObj)
        {
            try
            {
                // Ask for the value of CKA_LABEL
                List<IObjectAttribute> attrs = session.GetAttributeValue(hObj,
                    new List<CKA>() { CKA.CKA_LABEL });

                // Do we have any result?
                if (attrs.Count < 1 || attrs[0].CannotBeRead)
                    return null;

                return attrs[0].GetValueAsString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces each character from pkcs11InvalidChars with \x and two uppercase hex digits of
        /// its code, so ' ' becomes \x20 and '/' becomes \x2F; other characters are copied
        /// unchanged.
        /// </summary>
        internal static string Pkcs11EscapeString(string str)
        {
            string result = "";

            foreach (char ch in str)
            {
                if (pkcs11InvalidChars.Contains(ch))
                {
                    string charCode = "\\x";
                    charCode += "0123456789ABCDEF"[((ch & 0xF0) >> 4)];
                    charCode += "0123456789ABCDEF"[(ch & 0x0F)];
                    result += charCode;
                }
                else
                {
                    result += ch;
                }
            }

            return result;
        }

        /// <summary>
        /// Reverses Pkcs11EscapeString, so "A\x2FB" gives "A/B". A doubled backslash is first
        /// collapsed to one; then at each backslash the index skips to the next 'x' and the two
        /// characters after it are read as a hex code point. If no 'x' follows, or too few
        /// characters remain, indexing runs past the end and throws, which DecodeLegacyPkcs11ID
        /// reports as an invalid ID.
        /// </summary>
        internal static string Pkcs11UnescapeString(string str)
        {
            str = str.Replace("\\\\", "\\");
            string result = "";
            for (int i = 0; i < str.Length; i++)
            {
                if (str[i] == '\\')
                {
                    do
                    {
                        i++;
                    } while (str[i] != 'x');
                    i++;
                    int rune = Convert.ToInt32(str[i].ToString() + str[++i], 16);
                    result += char.ConvertFromUtf32(rune);
                }
                else
                {
                    result += str[i];
                }
            }

            return result;
        }

        /// <summary>
        /// Needs exactly five '/'-separated fields, each unescaped, the last an even-length hex
        /// string. The Convert.ToByte loop only checks that every pair is hex and discards the
        /// bytes; HexStringToBytes converts them later and also rejects an empty CKA_ID, which
        /// passes here.
        /// </summary>
        private static void DecodeLegacyPkcs11ID(string pkiId, out string manId, out string model, out string serial, out string label, out string ckaId)
        {
            try
            {
                string[] parts = pkiId.Split(new char[] { '/' });
                if (parts.Length != 5)
                    throw new Exception("Invalid PKCS11 ID");
                manId = Pkcs11UnescapeString(parts[0]);
                model = Pkcs11UnescapeString(parts[1]);
                serial = Pkcs11UnescapeString(parts[2]);
                label = Pkcs11UnescapeString(parts[3]);
                ckaId = Pkcs11UnescapeString(parts[4]);
                if (ckaId.Length % 2 > 0)
                    throw new Exception("Invalid PKCS11 ID");

                int len = ckaId.Length / 2;
                for (int i = 0; i < len; i++)
                {
                    Convert.ToByte(ckaId.Substring(i * 2, 2), 16);
                }
            }
            catch (Exception)
            {
                throw new Exception("Invalid PKCS11 ID");
            }
        }
    }
}
