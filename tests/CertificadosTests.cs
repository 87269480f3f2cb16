/*
 * Exercises the program's certificate and key ops against a fresh SoftHSM2 token: generating RSA
 * pairs with and without a PKCS#10 request, storing certificates alone, with an RSA key or from a
 * PKCS#12 file, walking them under filters, and deleting them. Certificates are built locally with
 * CertificateRequest and sent as base64 DER, and results are read back through the walk that
 * Recorrer drives. Each test owns its Host and temp folder, so no token state crosses tests.
 * Within a test the order matters: login comes before key generation, and filters stay in force
 * until BorrarFiltros.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DigitalSignatureWrapper.Tests
{
    public class CertificadosTests
    {
        /// <summary>
        /// A certificate for that key, signed by emisor's key (itself when null), with that serial number.
        /// </summary>
        internal static X509Certificate2 Certificado(RSA clave, string asunto, X509KeyUsageFlags uso, byte serie, RSA emisor = null)
        {
            // The request is signed with SHA-256 and PKCS#1 v1.5 padding, and the key usage
            // extension is marked critical.
            CertificateRequest peticion = new CertificateRequest(asunto, clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            peticion.CertificateExtensions.Add(new X509KeyUsageExtension(uso, true));
            // With emisor null the issuer name equals the subject and the certificate's own key
            // signs, so it is self-signed; otherwise the issuer is always "CN=CA de prueba", which
            // the notemisor filter test depends on. Validity runs from one day ago to one year
            // ahead, and the serial is the single byte serie, so 9 comes back as "09".
            return peticion.Create(new X500DistinguishedName(emisor == null ? asunto : "CN=CA de prueba"),
                X509SignatureGenerator.CreateForRSA(emisor ?? clave, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), new[] { serie });
        }

        internal static string Base64(X509Certificate2 x)
        {
            // RawData is the DER encoding; every op in these tests takes certificates as base64 of
            // it.
            return Convert.ToBase64String(x.RawData);
        }

        internal static object CertClave(X509Certificate2 x, RSA clave, string etiquetapk, string pkid = "")
        {
            // ExportParameters(true) includes the private part. Each component goes out as
            // uppercase hex, and the anonymous property names become the JSON field names: DP, DQ
            // and InverseQ travel as e1, e2 and coef. An empty pkid lets the token derive one,
            // while a given one such as "AB01" is kept as is.
            RSAParameters p = clave.ExportParameters(true);
            return new
            {
                certificado = Base64(x), etiquetapk, n = Convert.ToHexString(p.Modulus), e = Convert.ToHexString(p.Exponent),
                d = Convert.ToHexString(p.D), p = Convert.ToHexString(p.P), q = Convert.ToHexString(p.Q), e1 = Convert.ToHexString(p.DP),
                e2 = Convert.ToHexString(p.DQ), coef = Convert.ToHexString(p.InverseQ), exportable = false, pkid
            };
        }

        /// <summary>
        /// The subjects that PrimerCertificado and SiguienteCertificado walk, in order.
        /// </summary>
        private static List<JToken> Recorrer(Host host, object parametros)
        {
            List<JToken> certs = new List<JToken>();
            // The walk starts with PrimerCertificado and repeats SiguienteCertificado with the
            // same parameters until a reply's result is false, collecting outParams.certificado
            // from each true reply. The filters stored with AgregarFiltro, not these parameters,
            // decide which certificates appear.
            for (JObject r = host.Op("PrimerCertificado", parametros); (bool)r["result"]; r = host.Op("SiguienteCertificado", parametros))
            {
                certs.Add(r["outParams"]["certificado"]);
            }
            return certs;
        }

        [Fact]
        public void GeneraParesDeClavesQueFirmanYVerifican()
        {
            using Host host = new Host().ConToken(login: false);
            // pkcs1 and pkcs1firmado with valor null are output slots; the reply fills them under
            // outParams.
            object pedir = new { nbits = 2048, etiqueta = "par", pkcs1 = new { valor = (string)null }, pkcs1firmado = new { valor = (string)null }, exportable = false };
            // Before Login, generation fails and DescripcionError names CKR_USER_NOT_LOGGED_IN.
            Assert.False(host.R("GenerarParClavesRSA", pedir));
            Assert.Equal("CKR_USER_NOT_LOGGED_IN", host.Ckr());
            Assert.True(host.R("Login", new { pin = "1234" }));

            JObject par = host.Op("GenerarParClavesRSA", pedir);
            Assert.True((bool)par["result"]);
            // pkcs1.valor is base64 of a PKCS#1 RSAPublicKey, the format ImportRSAPublicKey reads.
            byte[] publica = Convert.FromBase64String((string)par["outParams"]["pkcs1"]["valor"]);
            using RSA rsa = RSA.Create();
            rsa.ImportRSAPublicKey(publica, out _);
            Assert.Equal(2048, rsa.KeySize);
            // pkcs1firmado must verify as a SHA-256 PKCS#1 v1.5 signature over the same public-key
            // bytes, which proves the token holds the matching private key.
            Assert.True(rsa.VerifyData(publica, Convert.FromBase64String((string)par["outParams"]["pkcs1firmado"]["valor"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Both exportable values are accepted: true here, false above.
            JObject pkcs10 = host.Op("GenerarParClavesRSAPkcs10", new { nbits = 2048, etiqueta = "csr", asunto = "CN=Ana, O=Prueba", pkcs10 = new { valor = (string)null }, exportable = true });
            Assert.True((bool)pkcs10["result"]);
            // LoadSigningRequest checks the request's signature.
            CertificateRequest peticion = CertificateRequest.LoadSigningRequest(Convert.FromBase64String((string)pkcs10["outParams"]["pkcs10"]["valor"]), HashAlgorithmName.SHA256);
            Assert.Equal("CN=Ana, O=Prueba", peticion.SubjectName.Name);
        }

        [Fact]
        public void AlmacenaCertificadosConSusClaves()
        {
            using Host host = new Host().ConToken();
            using RSA ca = RSA.Create(2048);

            // A certificate issued for a key generated on the token gets that key's pkid.
            JObject pkcs10 = host.Op("GenerarParClavesRSAPkcs10", new { nbits = 2048, etiqueta = "csr", asunto = "CN=Token", pkcs10 = new { valor = (string)null }, exportable = false });
            // Only the key lives on the token; the certificate for it is issued locally with the
            // ca key and serial 7.
            CertificateRequest peticion = CertificateRequest.LoadSigningRequest(Convert.FromBase64String((string)pkcs10["outParams"]["pkcs10"]["valor"]), HashAlgorithmName.SHA256);
            X509Certificate2 emitido = peticion.Create(new X500DistinguishedName("CN=CA de prueba"), X509SignatureGenerator.CreateForRSA(ca, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), new byte[] { 7 });
            // AlmacenarCert needs no key of its own; text that is not a base64 certificate makes
            // it return false.
            Assert.True(host.R("AlmacenarCert", new { certificado = Base64(emitido) }));
            Assert.False(host.R("AlmacenarCert", new { certificado = "no es un certificado" }));

            using RSA clave = RSA.Create(2048);
            X509Certificate2 propio = Certificado(clave, "CN=Propio", X509KeyUsageFlags.DigitalSignature, 8);
            Assert.True(host.R("AlmacenarCertClaveRSA", CertClave(propio, clave, "propio", "AB01")));

            using RSA otra = RSA.Create(2048);
            string p12 = Path.Combine(host.Carpeta, "cert.p12");
            // The PKCS#12 file carries the private key under password "clave" and sits in
            // host.Carpeta, so Dispose removes it.
            File.WriteAllBytes(p12, Certificado(otra, "CN=Importado", X509KeyUsageFlags.DigitalSignature, 9).CopyWithPrivateKey(otra).Export(X509ContentType.Pkcs12, "clave"));
            // A wrong password returns false; the correct one then succeeds.
            Assert.False(host.R("ImportarPKCS12", new { pkcs12 = p12, password = "mala", level = 0, exportable = false, importHasPkCertsOnly = false, pkid = "" }));
            Assert.True(host.R("ImportarPKCS12", new { pkcs12 = p12, password = "clave", level = 0, exportable = false, importHasPkCertsOnly = false, pkid = "" }));

            // ToDictionary would throw on a repeated subject, so this also checks that exactly
            // three distinct certificates were stored.
            Dictionary<string, JToken> certs = Recorrer(host, new { }).ToDictionary(c => (string)c["asunto"]);
            Assert.Equal(3, certs.Count);
            // For a key generated on the token, pkid is uppercase hex of the SHA-1 of the modulus
            // bytes; a 2048-bit key gives 256 bytes hashed to 20 bytes, which is 40 hex
            // characters.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(peticion.PublicKey.GetRSAPublicKey().ExportParameters(false).Modulus)), (string)certs["CN=Token"]["pkid"]);
            Assert.Equal("CN=CA de prueba", (string)certs["CN=Token"]["emisor"]);
            // A pkid passed to AlmacenarCertClaveRSA is reported unchanged, and valorbinario is
            // the same base64 DER that was sent.
            Assert.Equal("AB01", (string)certs["CN=Propio"]["pkid"]);
            Assert.Equal(Base64(propio), (string)certs["CN=Propio"]["valorbinario"]);
            // The PKCS#12 import was given an empty pkid, so it gets the same modulus-hash form as
            // the generated key.
            Assert.Equal(Convert.ToHexString(SHA1.HashData(otra.ExportParameters(false).Modulus)), (string)certs["CN=Importado"]["pkid"]);
            Assert.Equal("09", (string)certs["CN=Importado"]["numeroserie"]);
        }

        [Fact]
        public void LosFiltrosLimitanElRecorrido()
        {
            using Host host = new Host().ConToken(login: false);
            using RSA clave = RSA.Create(2048);
            // No login is needed to store or walk certificates. Ana Firma and Ana Cifrado are
            // self-signed with serials 1 and 2; Luis, serial 3, is the only one whose issuer is
            // "CN=CA de prueba".
            Assert.True(host.R("AlmacenarCert", new { certificado = Base64(Certificado(clave, "CN=Ana Firma", X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, 1)) }));
            Assert.True(host.R("AlmacenarCert", new { certificado = Base64(Certificado(clave, "CN=Ana Cifrado", X509KeyUsageFlags.KeyEncipherment, 2)) }));
            Assert.True(host.R("AlmacenarCert", new { certificado = Base64(Certificado(clave, "CN=Luis", X509KeyUsageFlags.DigitalSignature, 3, clave)) }));

            // ObjetoCertificado returns an empty certificate object that is passed along as a
            // parameter; with no filters the walk still yields all three.
            object vacio = new { certificado = host.Op("ObjetoCertificado")["result"] };
            Assert.Equal(3, Recorrer(host, vacio).Count);
            // Once the walk has ended, SiguienteCertificado keeps returning false.
            Assert.False(host.R("SiguienteCertificado", vacio));

            JObject filtro = (JObject)host.Op("ObjetoFiltro")["result"];
            // Lowercase "ana" matches the "CN=Ana" subjects, and both fields of one filter must
            // hold. Ana Firma passes although it also has NonRepudiation, so the filter's bits
            // need only be among the certificate's. Ana Cifrado and Luis each fail one field.
            filtro["asunto"] = "ana";
            filtro["usodeclave"] = (int)X509KeyUsageFlags.DigitalSignature;
            Assert.True(host.R("AgregarFiltro", new { Filtro = filtro }));
            Assert.Equal(new[] { "CN=Ana Firma" }, Recorrer(host, new { }).Select(c => (string)c["asunto"]));
            // usodeclave comes back as the integer of all the certificate's usage bits, here
            // DigitalSignature plus NonRepudiation.
            Assert.Equal((int)(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation), (int)Recorrer(host, vacio)[0]["usodeclave"]);

            // Several filters: passing one is enough.
            filtro = (JObject)host.Op("ObjetoFiltro")["result"];
            // A second filter on serial "03" adds Luis, so the filters are ORed; Order() is used
            // because the walk order is not fixed.
            filtro["numeroserie"] = "03";
            Assert.True(host.R("AgregarFiltro", new { Filtro = filtro }));
            Assert.Equal(new[] { "CN=Ana Firma", "CN=Luis" }, Recorrer(host, vacio).Select(c => (string)c["asunto"]).Order());

            Assert.True(host.R("BorrarFiltros"));
            filtro = (JObject)host.Op("ObjetoFiltro")["result"];
            filtro["emisor"] = "CA de prueba";
            // notemisor inverts the emisor test, dropping Luis, whose issuer contains "CA de
            // prueba".
            filtro["notemisor"] = true;
            Assert.True(host.R("AgregarFiltro", new { Filtro = filtro }));
            Assert.Equal(new[] { "CN=Ana Cifrado", "CN=Ana Firma" }, Recorrer(host, new { }).Select(c => (string)c["asunto"]).Order());

            Assert.True(host.R("BorrarFiltros"));
            // BorrarFiltros brings the walk back to all three certificates.
            Assert.Equal(3, Recorrer(host, new { }).Count);
        }

        [Fact]
        public void EliminaCertificadosYClaves()
        {
            using Host host = new Host().ConToken();
            using RSA clave = RSA.Create(2048);
            X509Certificate2 x = Certificado(clave, "CN=Ana", X509KeyUsageFlags.DigitalSignature, 1);
            // A generated 1024-bit pair also labelled "k", so two keys share that label, and only
            // one of them has a certificate.
            object par = new { nbits = 1024, etiqueta = "k", pkcs1 = new { valor = (string)null }, pkcs1firmado = new { valor = (string)null }, exportable = false };
            Assert.True(host.R("AlmacenarCertClaveRSA", CertClave(x, clave, "k")));
            Assert.True(host.R("GenerarParClavesRSA", par));

            // Only the pair with no certificate goes.
            Assert.True(host.R("EliminarClaveSinCertificado", new { etiqueta = "k" }));
            // The second call fails because the only remaining "k" key belongs to the stored
            // certificate.
            Assert.False(host.R("EliminarClaveSinCertificado", new { etiqueta = "k" }));

            // numero.valor reports how many certificates were deleted; with borrarclaves false
            // their keys remain.
            JObject eliminados = host.Op("EliminarCertificados", new { borrarclaves = false });
            Assert.Equal(1, (int)eliminados["outParams"]["numero"]["valor"]);
            Assert.False(host.R("PrimerCertificado", new { }));
            // The certificate's key stayed, and now has no certificate.
            Assert.True(host.R("EliminarClaveSinCertificado", new { etiqueta = "k" }));

            Assert.True(host.R("AlmacenarCertClaveRSA", CertClave(x, clave, "k")));
            // With borrarclaves true the certificate's key goes too, so no "k" key is left to
            // delete.
            Assert.Equal(1, (int)host.Op("EliminarCertificados", new { borrarclaves = true })["outParams"]["numero"]["valor"]);
            Assert.False(host.R("EliminarClaveSinCertificado", new { etiqueta = "k" }));

            Assert.True(host.R("AlmacenarCertClaveRSA", CertClave(x, clave, "k")));
            Assert.True(host.R("GenerarParClavesRSA", par));
            // EliminarTodo removes both the certificate with its key and the certificate-less
            // pair.
            Assert.True(host.R("EliminarTodo", new { }));
            Assert.False(host.R("PrimerCertificado", new { }));
            Assert.False(host.R("EliminarClaveSinCertificado", new { etiqueta = "k" }));
        }
    }
}
