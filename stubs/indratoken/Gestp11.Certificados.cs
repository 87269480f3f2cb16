// Stand-in for the indratoken COM library (a Windows COM server that can't be had here):
// keys, certificates and filters, as real PKCS#11 objects on the selected token.
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace indratoken
{
    public partial class Gestp11
    {
        /// <summary>
        /// Un certificado del token, con su objeto y su CKA_ID.
        /// </summary>
        private class CertToken
        {
            public X509Certificate2 x509;
            public IObjectHandle objeto;
            public byte[] id;
        }

        private readonly List<Filtro> filtros = new List<Filtro>();
        private List<CertToken> lista = new List<CertToken>();
        private int posicion;

        private static IObjectAttributeFactory Atributos
        {
            get { return factories.ObjectAttributeFactory; }
        }

        private static string Fecha(DateTime fecha)
        {
            return fecha.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// El CKA_ID del objeto (vacío si no tiene).
        /// </summary>
        private static byte[] Id(ISession s, IObjectHandle objeto)
        {
            return s.GetAttributeValue(objeto, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray() ?? new byte[0];
        }

        private static X509Certificate2 LeerCertificado(string base64)
        {
            return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64));
        }

        #region Filtros

        public valor ObjetoValor()
        {
            return new valorClass();
        }

        public Filtro ObjetoFiltro()
        {
            return new Filtro();
        }

        public bool AgregarFiltro(Filtro filtro)
        {
            return Ejecutar(() =>
            {
                if (filtro == null) throw Fallo(CKR.CKR_ARGUMENTS_BAD);
                filtros.Add(filtro);
                return true;
            }, false);
        }

        public bool BorrarFiltros()
        {
            filtros.Clear();
            return Ejecutar(() => true, false);
        }

        private static List<string> Politicas(X509Certificate2 x)
        {
            List<string> oids = new List<string>();
            X509Extension ext = x.Extensions["2.5.29.32"];
            if (ext != null)
            {
                AsnReader politicas = new AsnReader(ext.RawData, AsnEncodingRules.DER).ReadSequence();
                while (politicas.HasData) oids.Add(politicas.ReadSequence().ReadObjectIdentifier());
            }
            return oids;
        }

        private static int UsoClave(X509Certificate2 x)
        {
            return (int)(x.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages ?? X509KeyUsageFlags.None);
        }

        private static List<string> UsoExtendido(X509Certificate2 x)
        {
            X509EnhancedKeyUsageExtension eku = x.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            return eku == null ? new List<string>() : eku.EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToList();
        }

        private static DateTime LeerFecha(string fecha)
        {
            return DateTime.Parse(fecha, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Un criterio sin valor se cumple; con valor, se cumple cuando la condición difiere de su "not".
        /// </summary>
        private static bool Criterio(string valor, bool not, Func<bool> condicion)
        {
            return string.IsNullOrEmpty(valor) || condicion() != not;
        }

        private static bool Pasa(X509Certificate2 x, Filtro f)
        {
            int uso = (int)f.usodeclave;
            return Criterio(f.asunto, f.notasunto, () => x.SubjectName.Name.Contains(f.asunto, StringComparison.OrdinalIgnoreCase))
                && Criterio(f.emisor, f.notemisor, () => x.IssuerName.Name.Contains(f.emisor, StringComparison.OrdinalIgnoreCase))
                && Criterio(f.numeroserie, f.notnumerodeserie, () => x.SerialNumber.Equals(f.numeroserie, StringComparison.OrdinalIgnoreCase))
                && Criterio(f.politica, f.notpolitica, () => Politicas(x).Contains(f.politica))
                && Criterio(uso == 0 ? null : "uso", f.notusodeclave, () => (UsoClave(x) & uso) == uso)
                && Criterio(f.usoextendidoclave, f.notusoextendidoclave, () => UsoExtendido(x).Contains(f.usoextendidoclave))
                && Criterio(f.validodesde, f.notvalidodesde, () => x.NotBefore.ToUniversalTime() >= LeerFecha(f.validodesde))
                && Criterio(f.validohasta, f.notvalidohasta, () => x.NotAfter.ToUniversalTime() <= LeerFecha(f.validohasta));
        }

        /// <summary>
        /// Los certificados del token seleccionado que pasan los filtros (sin filtros, todos).
        /// </summary>
        private List<CertToken> Certificados(ISession s)
        {
            List<CertToken> certs = new List<CertToken>();
            foreach (IObjectHandle h in s.FindAllObjects(new List<IObjectAttribute> { Atributos.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }))
            {
                List<IObjectAttribute> attrs = s.GetAttributeValue(h, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                X509Certificate2 x = X509CertificateLoader.LoadCertificate(attrs[0].GetValueAsByteArray());
                if (filtros.Count == 0 || filtros.Any(f => Pasa(x, f)))
                {
                    certs.Add(new CertToken { x509 = x, objeto = h, id = attrs[1].GetValueAsByteArray() ?? new byte[0] });
                }
            }
            return certs;
        }

        private bool Rellenar(certificado cert)
        {
            if (posicion >= lista.Count) return false;
            CertToken c = lista[posicion++];
            X509Certificate2 x = c.x509;
            cert.asunto = x.SubjectName.Name;
            cert.emisor = x.IssuerName.Name;
            cert.numeroserie = x.SerialNumber;
            cert.hash = x.Thumbprint;
            cert.clavepublica = Convert.ToBase64String(x.PublicKey.EncodedKeyValue.RawData);
            cert.pkid = Convert.ToHexString(c.id);
            cert.politica = Politicas(x).FirstOrDefault() ?? "";
            cert.usodeclave = UsoClave(x);
            cert.usoextendidoclave = string.Join(",", UsoExtendido(x));
            cert.validodesde = Fecha(x.NotBefore);
            cert.validohasta = Fecha(x.NotAfter);
            cert.valorbinario = Convert.ToBase64String(x.RawData);
            return true;
        }

        public bool PrimerCertificado(certificado certificado)
        {
            return Ejecutar(() =>
            {
                lista = Certificados(Sesion());
                posicion = 0;
                return Rellenar(certificado);
            }, false);
        }

        public bool SiguienteCertificado(certificado certificado)
        {
            return Ejecutar(() => Rellenar(certificado), false);
        }

        #endregion

        #region Claves

        private static IMechanism Mecanismo(CKM tipo)
        {
            return factories.MechanismFactory.Create(tipo);
        }

        private static RSA ClavePublica(byte[] modulo, byte[] exponente)
        {
            RSA rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulo, Exponent = exponente });
            return rsa;
        }

        /// <summary>
        /// Genera el par RSA en el token: CKA_ID es el SHA-1 del módulo. Devuelve la clave privada y la pública.
        /// </summary>
        private static (IObjectHandle privada, RSA publica) GenerarPar(ISession s, int nbits, string etiqueta, bool exportable)
        {
            List<IObjectAttribute> publica = new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_TOKEN, true),
                Atributos.Create(CKA.CKA_LABEL, etiqueta ?? ""),
                Atributos.Create(CKA.CKA_MODULUS_BITS, (ulong)nbits),
                Atributos.Create(CKA.CKA_PUBLIC_EXPONENT, new byte[] { 1, 0, 1 }),
                Atributos.Create(CKA.CKA_VERIFY, true),
                Atributos.Create(CKA.CKA_ENCRYPT, true)
            };
            List<IObjectAttribute> privada = new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_TOKEN, true),
                Atributos.Create(CKA.CKA_LABEL, etiqueta ?? ""),
                Atributos.Create(CKA.CKA_PRIVATE, true),
                Atributos.Create(CKA.CKA_SENSITIVE, true),
                Atributos.Create(CKA.CKA_EXTRACTABLE, exportable),
                Atributos.Create(CKA.CKA_SIGN, true),
                Atributos.Create(CKA.CKA_DECRYPT, true)
            };
            s.GenerateKeyPair(Mecanismo(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN), publica, privada, out IObjectHandle hPublica, out IObjectHandle hPrivada);
            List<IObjectAttribute> attrs = s.GetAttributeValue(hPublica, new List<CKA> { CKA.CKA_MODULUS, CKA.CKA_PUBLIC_EXPONENT });
            byte[] modulo = attrs[0].GetValueAsByteArray();
            List<IObjectAttribute> id = new List<IObjectAttribute> { Atributos.Create(CKA.CKA_ID, SHA1.HashData(modulo)) };
            s.SetAttributeValue(hPublica, id);
            s.SetAttributeValue(hPrivada, id);
            return (hPrivada, ClavePublica(modulo, attrs[1].GetValueAsByteArray()));
        }

        public bool GenerarParClavesRSA(int nbits, string etiqueta, valor pkcs1, valor pkcs1firmado, bool exportable)
        {
            return ConBarra("GenerarParClavesRSA", () =>
            {
                // Parámetros de salida: vacíos hasta que haya respuesta
                pkcs1.valor = pkcs1firmado.valor = null;
                ISession s = Sesion();
                (IObjectHandle privada, RSA publica) = GenerarPar(s, nbits, etiqueta, exportable);
                byte[] der = publica.ExportRSAPublicKey();
                pkcs1.valor = Convert.ToBase64String(der);
                pkcs1firmado.valor = Convert.ToBase64String(s.Sign(Mecanismo(CKM.CKM_SHA256_RSA_PKCS), privada, der));
                return true;
            });
        }

        /// <summary>
        /// Firma la petición PKCS#10 con la clave privada del token (C_Sign).
        /// </summary>
        private class FirmaToken : X509SignatureGenerator
        {
            private readonly ISession sesion;
            private readonly IObjectHandle clave;
            private readonly X509SignatureGenerator publica;

            public FirmaToken(ISession sesion, IObjectHandle clave, RSA publica)
            {
                this.sesion = sesion;
                this.clave = clave;
                this.publica = CreateForRSA(publica, RSASignaturePadding.Pkcs1);
            }

            protected override PublicKey BuildPublicKey()
            {
                return publica.PublicKey;
            }

            public override byte[] GetSignatureAlgorithmIdentifier(HashAlgorithmName hashAlgorithm)
            {
                return publica.GetSignatureAlgorithmIdentifier(hashAlgorithm);
            }

            public override byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
            {
                return sesion.Sign(Mecanismo(CKM.CKM_SHA256_RSA_PKCS), clave, data);
            }
        }

        public bool GenerarParClavesRSAPkcs10(int nbits, string etiqueta, string asunto, valor pkcs10, bool exportable)
        {
            return ConBarra("GenerarParClavesRSAPkcs10", () =>
            {
                pkcs10.valor = null;
                ISession s = Sesion();
                X500DistinguishedName nombre = new X500DistinguishedName(asunto);
                (IObjectHandle privada, RSA publica) = GenerarPar(s, nbits, etiqueta, exportable);
                CertificateRequest peticion = new CertificateRequest(nombre, publica, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                pkcs10.valor = Convert.ToBase64String(peticion.CreateSigningRequest(new FirmaToken(s, privada, publica)));
                return true;
            });
        }

        /// <summary>
        /// CKA_ID de la clave privada cuyo módulo es el de la clave pública del certificado; si no la hay, el SHA-1 del módulo.
        /// </summary>
        private static byte[] IdDe(ISession s, X509Certificate2 x)
        {
            byte[] modulo = x.GetRSAPublicKey().ExportParameters(false).Modulus;
            IObjectHandle clave = s.FindAllObjects(new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Atributos.Create(CKA.CKA_MODULUS, modulo)
            }).FirstOrDefault();
            return clave == null ? SHA1.HashData(modulo) : Id(s, clave);
        }

        private static void GuardarCert(ISession s, X509Certificate2 x, byte[] id)
        {
            AsnWriter serie = new AsnWriter(AsnEncodingRules.DER);
            serie.WriteInteger(x.SerialNumberBytes.Span);
            s.CreateObject(new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Atributos.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
                Atributos.Create(CKA.CKA_TOKEN, true),
                Atributos.Create(CKA.CKA_LABEL, x.GetNameInfo(X509NameType.SimpleName, false)),
                Atributos.Create(CKA.CKA_ID, id),
                Atributos.Create(CKA.CKA_VALUE, x.RawData),
                Atributos.Create(CKA.CKA_SUBJECT, x.SubjectName.RawData),
                Atributos.Create(CKA.CKA_ISSUER, x.IssuerName.RawData),
                Atributos.Create(CKA.CKA_SERIAL_NUMBER, serie.Encode())
            });
        }

        private static void GuardarClave(ISession s, string etiqueta, byte[] id, RSAParameters p, bool exportable)
        {
            s.CreateObject(new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Atributos.Create(CKA.CKA_KEY_TYPE, CKK.CKK_RSA),
                Atributos.Create(CKA.CKA_TOKEN, true),
                Atributos.Create(CKA.CKA_PRIVATE, true),
                Atributos.Create(CKA.CKA_SENSITIVE, true),
                Atributos.Create(CKA.CKA_EXTRACTABLE, exportable),
                Atributos.Create(CKA.CKA_SIGN, true),
                Atributos.Create(CKA.CKA_DECRYPT, true),
                Atributos.Create(CKA.CKA_LABEL, etiqueta ?? ""),
                Atributos.Create(CKA.CKA_ID, id),
                Atributos.Create(CKA.CKA_MODULUS, p.Modulus),
                Atributos.Create(CKA.CKA_PUBLIC_EXPONENT, p.Exponent),
                Atributos.Create(CKA.CKA_PRIVATE_EXPONENT, p.D),
                Atributos.Create(CKA.CKA_PRIME_1, p.P),
                Atributos.Create(CKA.CKA_PRIME_2, p.Q),
                Atributos.Create(CKA.CKA_EXPONENT_1, p.DP),
                Atributos.Create(CKA.CKA_EXPONENT_2, p.DQ),
                Atributos.Create(CKA.CKA_COEFFICIENT, p.InverseQ)
            });
        }

        public bool AlmacenarCert(string certificado)
        {
            return Ejecutar(() =>
            {
                X509Certificate2 x = LeerCertificado(certificado);
                ISession s = Sesion();
                GuardarCert(s, x, IdDe(s, x));
                return true;
            }, false);
        }

        public bool AlmacenarCertClaveRSA(string certificado, string etiquetapk, string n, string e, string d, string p, string q,
            string e1, string e2, string coef, bool exportable, string pkid)
        {
            return Ejecutar(() =>
            {
                X509Certificate2 x = LeerCertificado(certificado);
                RSAParameters clave = new RSAParameters
                {
                    Modulus = Convert.FromHexString(n),
                    Exponent = Convert.FromHexString(e),
                    D = Convert.FromHexString(d),
                    P = Convert.FromHexString(p),
                    Q = Convert.FromHexString(q),
                    DP = Convert.FromHexString(e1),
                    DQ = Convert.FromHexString(e2),
                    InverseQ = Convert.FromHexString(coef)
                };
                byte[] id = string.IsNullOrEmpty(pkid) ? SHA1.HashData(clave.Modulus) : Convert.FromHexString(pkid);
                ISession s = Sesion();
                GuardarClave(s, etiquetapk, id, clave, exportable);
                GuardarCert(s, x, id);
                return true;
            }, false);
        }

        /// <summary>
        /// level no tiene significado conocido aquí: se acepta y no se usa.
        /// </summary>
        public bool ImportarPKCS12(string pkcs12, string password, int level, bool exportable, bool importHasPkCertsOnly, string pkid)
        {
            return ConBarra("ImportarPKCS12", () =>
            {
                X509Certificate2Collection certs = X509CertificateLoader.LoadPkcs12CollectionFromFile(pkcs12, password, X509KeyStorageFlags.Exportable);
                ISession s = Sesion();
                foreach (X509Certificate2 x in certs)
                {
                    if (x.HasPrivateKey)
                    {
                        RSAParameters clave = x.GetRSAPrivateKey().ExportParameters(true);
                        byte[] id = string.IsNullOrEmpty(pkid) ? SHA1.HashData(clave.Modulus) : Convert.FromHexString(pkid);
                        GuardarClave(s, x.GetNameInfo(X509NameType.SimpleName, false), id, clave, exportable);
                        GuardarCert(s, x, id);
                    }
                    else if (!importHasPkCertsOnly)
                    {
                        GuardarCert(s, x, IdDe(s, x));
                    }
                }
                return true;
            });
        }

        #endregion

        #region Borrado

        /// <summary>
        /// Claves (privadas y públicas) del token que cumplen el criterio.
        /// </summary>
        private static List<IObjectHandle> Claves(ISession s, IObjectAttribute criterio)
        {
            List<IObjectHandle> claves = new List<IObjectHandle>();
            foreach (CKO clase in new[] { CKO.CKO_PRIVATE_KEY, CKO.CKO_PUBLIC_KEY })
            {
                claves.AddRange(s.FindAllObjects(new List<IObjectAttribute>
                {
                    Atributos.Create(CKA.CKA_CLASS, clase),
                    criterio
                }));
            }
            return claves;
        }

        public bool EliminarCertificados(bool borrarclaves, valor numero)
        {
            return Ejecutar(() =>
            {
                numero.valor = 0;
                ISession s = Sesion();
                List<CertToken> certs = Certificados(s);
                foreach (CertToken c in certs)
                {
                    s.DestroyObject(c.objeto);
                    if (borrarclaves && c.id.Length > 0)
                    {
                        foreach (IObjectHandle clave in Claves(s, Atributos.Create(CKA.CKA_ID, c.id))) s.DestroyObject(clave);
                    }
                }
                numero.valor = certs.Count;
                return true;
            }, false);
        }

        public bool EliminarTodo()
        {
            return Ejecutar(() =>
            {
                ISession s = Sesion();
                foreach (IObjectHandle h in s.FindAllObjects(new List<IObjectAttribute>())) s.DestroyObject(h);
                return true;
            }, false);
        }

        public bool EliminarClaveSinCertificado(string etiqueta)
        {
            return Ejecutar(() =>
            {
                ISession s = Sesion();
                List<string> ids = s.FindAllObjects(new List<IObjectAttribute> { Atributos.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) })
                    .Select(h => Convert.ToHexString(Id(s, h)))
                    .ToList();
                int borradas = 0;
                foreach (IObjectHandle clave in Claves(s, Atributos.Create(CKA.CKA_LABEL, etiqueta ?? "")))
                {
                    if (!ids.Contains(Convert.ToHexString(Id(s, clave))))
                    {
                        s.DestroyObject(clave);
                        borradas++;
                    }
                }
                return borradas > 0;
            }, false);
        }

        #endregion

        #region Ventanas y otros programas

        public bool MostrarCertificado(string certificado)
        {
            return Ejecutar(() =>
            {
                X509Certificate2 x = LeerCertificado(certificado);
                Console.Error.WriteLine("Certificado: asunto {0}; emisor {1}; número de serie {2}; válido desde {3} hasta {4}",
                    x.SubjectName.Name, x.IssuerName.Name, x.SerialNumber, Fecha(x.NotBefore), Fecha(x.NotAfter));
                return true;
            }, false);
        }

        /// <summary>
        /// Outlook no está aquí: el certificado vale cuando está en el token con su clave privada.
        /// </summary>
        private bool CertificadoConClave(string certificado)
        {
            X509Certificate2 x = LeerCertificado(certificado);
            ISession s = Sesion();
            IObjectHandle h = s.FindAllObjects(new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                Atributos.Create(CKA.CKA_VALUE, x.RawData)
            }).FirstOrDefault();
            if (h == null) return false;
            return s.FindAllObjects(new List<IObjectAttribute>
            {
                Atributos.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                Atributos.Create(CKA.CKA_ID, Id(s, h))
            }).Count > 0;
        }

        public bool CertFirmaOutlook(string certificado)
        {
            return Ejecutar(() => CertificadoConClave(certificado), false);
        }

        public bool CertCifradoOutlook(string certificado)
        {
            return Ejecutar(() => CertificadoConClave(certificado), false);
        }

        #endregion
    }
}
