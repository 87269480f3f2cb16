// Stand-in for the indratoken COM library (a Windows COM server that can't be had here):
// Gestp11 hands the token work on to Pkcs11Interop, over any PKCS#11 module (SoftHSM2 here).
// Windows and other hosts are plain stand-ins that write to standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace indratoken
{
    public partial class Gestp11
    {
        private static readonly Pkcs11InteropFactories factories = new Pkcs11InteropFactories();

        static Gestp11()
        {
            // Pkcs11Interop pide "libdl", que Debian sólo trae como libdl.so.2
            NativeLibrary.SetDllImportResolver(typeof(Pkcs11InteropFactories).Assembly,
                (nombre, ensamblado, ruta) => nombre == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }

        private IPkcs11Library libreria;
        private string nombreLibreria = "";
        private ISlot slot;
        private ISession sesion;
        private int numeroError;
        private string descripcionError = "";
        private bool mensajes;
        private bool barra;
        private readonly Dictionary<ulong, bool> bloqueos = new Dictionary<ulong, bool>();

        #region Errores

        /// <summary>
        /// Ejecuta la acción: un fallo no escapa, se registra y devuelve el valor de fallo.
        /// </summary>
        private T Ejecutar<T>(Func<T> accion, T fallo)
        {
            try
            {
                T res = accion();
                numeroError = 0;
                descripcionError = "";
                return res;
            }
            catch (Exception ex)
            {
                CKR rv = ex is Pkcs11Exception p11 ? p11.RV : CKR.CKR_ARGUMENTS_BAD;
                numeroError = (int)rv;
                descripcionError = rv.ToString();
                if (mensajes)
                {
                    Console.Error.WriteLine("Error: {0} ({1}) {2}", descripcionError, numeroError, ex.Message);
                }
                return fallo;
            }
        }

        private static Exception Fallo(CKR rv)
        {
            return new Pkcs11Exception("indratoken", rv);
        }

        /// <summary>
        /// La barra de progreso: una línea al empezar y otra al terminar.
        /// </summary>
        private bool ConBarra(string operacion, Func<bool> accion)
        {
            if (barra) Console.Error.WriteLine("Barra: inicio " + operacion);
            bool res = Ejecutar(accion, false);
            if (barra) Console.Error.WriteLine("Barra: fin " + operacion);
            return res;
        }

        public int NumeroError() { return numeroError; }

        public string DescripcionError() { return descripcionError; }

        public void HabilitarMensajes() { mensajes = true; }

        public void DeshabilitarMensajes() { mensajes = false; }

        public void ActivarBarra() { barra = true; }

        public void DesactivarBarra() { barra = false; }

        #endregion

        #region Libreria

        private IPkcs11Library Libreria()
        {
            if (libreria == null) throw Fallo(CKR.CKR_CRYPTOKI_NOT_INITIALIZED);
            return libreria;
        }

        private void Cargar(string nombredll)
        {
            Descargar();
            libreria = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, nombredll, AppType.MultiThreaded);
            nombreLibreria = nombredll;
        }

        private string Descargar()
        {
            CerrarSesion();
            slot = null;
            string nombre = nombreLibreria;
            libreria?.Dispose();
            libreria = null;
            nombreLibreria = "";
            return nombre;
        }

        public bool CargarLibreria(string nombredll)
        {
            return Ejecutar(() => { Cargar(nombredll); return true; }, false);
        }

        public bool CargarLibreriasSeleccionarToken(string librerias, string numeroserie)
        {
            return Ejecutar(() =>
            {
                foreach (string nombre in (librerias ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        Cargar(nombre.Trim());
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    ISlot encontrado = Primero(t => t.numeroserie == numeroserie);
                    if (encontrado != null)
                    {
                        Seleccionar(encontrado);
                        return true;
                    }
                    Descargar();
                }
                throw Fallo(CKR.CKR_TOKEN_NOT_PRESENT);
            }, false);
        }

        public string DescargarLibreria()
        {
            return Ejecutar(Descargar, "");
        }

        public string VersionLibreria()
        {
            return Ejecutar(() => Libreria().GetInfo().LibraryVersion, "");
        }

        public string VersionProducto()
        {
            return typeof(Gestp11).Assembly.GetName().Version.ToString();
        }

        #endregion

        #region Tokens

        private List<ISlot> Presentes()
        {
            return Libreria().GetSlotList(SlotsType.WithTokenPresent);
        }

        private static InfoToken Info(ISlot s)
        {
            ITokenInfo info = s.GetTokenInfo();
            return new InfoToken
            {
                etiqueta = info.Label.Trim(),
                fabricante = info.ManufacturerId.Trim(),
                modelo = info.Model.Trim(),
                numeroserie = info.SerialNumber.Trim(),
                flags = (uint)info.TokenFlags.Flags
            };
        }

        /// <summary>
        /// Cada criterio nulo o vacío se ignora; los demás deben empezar su campo.
        /// </summary>
        private static bool Coincide(InfoToken t, string fabricante, string modelo, string etiqueta)
        {
            return (string.IsNullOrEmpty(fabricante) || t.fabricante.StartsWith(fabricante))
                && (string.IsNullOrEmpty(modelo) || t.modelo.StartsWith(modelo))
                && (string.IsNullOrEmpty(etiqueta) || t.etiqueta.StartsWith(etiqueta));
        }

        /// <summary>
        /// El primer token presente que cumple la condición, o null.
        /// </summary>
        private ISlot Primero(Func<InfoToken, bool> cumple)
        {
            return Presentes().FirstOrDefault(s => cumple(Info(s)));
        }

        private void CerrarSesion()
        {
            try
            {
                sesion?.CloseSession();
            }
            catch (Pkcs11Exception)
            {
            }
            sesion = null;
        }

        /// <summary>
        /// Selecciona el token y le abre una sesión de lectura-escritura (un token sin inicializar no
        /// admite sesiones: se abrirá cuando se necesite).
        /// </summary>
        private void Seleccionar(ISlot s)
        {
            CerrarSesion();
            slot = s;
            try
            {
                sesion = s.OpenSession(SessionType.ReadWrite);
            }
            catch (Pkcs11Exception)
            {
            }
        }

        private ISlot Slot()
        {
            Libreria();
            if (slot == null) throw Fallo(CKR.CKR_TOKEN_NOT_PRESENT);
            return slot;
        }

        private ISession Sesion()
        {
            if (sesion == null) sesion = Slot().OpenSession(SessionType.ReadWrite);
            return sesion;
        }

        public InfoTokens Tokens
        {
            get
            {
                return Ejecutar(() =>
                {
                    InfoTokens tokens = new InfoTokens();
                    foreach (ISlot s in Presentes()) tokens.Add(Info(s));
                    return tokens;
                }, new InfoTokens());
            }
        }

        public InfoToken TokenSeleccionado
        {
            get { return slot == null ? new InfoToken() : Ejecutar(() => Info(slot), new InfoToken()); }
        }

        public string EtiquetaTokenSeleccionado()
        {
            return TokenSeleccionado.etiqueta ?? "";
        }

        public int TotalLectores()
        {
            return Ejecutar(() => Libreria().GetSlotList(SlotsType.WithOrWithoutTokenPresent).Count, 0);
        }

        public int TotalToken(string fabricante, string modelo, string etiqueta)
        {
            return Ejecutar(() => Presentes().Count(s => Coincide(Info(s), fabricante, modelo, etiqueta)), 0);
        }

        public bool SeleccionarToken(string fabricante, string modelo, string etiqueta, bool soloInicializados)
        {
            return Ejecutar(() =>
            {
                Seleccionar(Primero(t => Coincide(t, fabricante, modelo, etiqueta)
                    && (!soloInicializados || (t.flags & CKF.CKF_TOKEN_INITIALIZED) != 0)) ?? throw Fallo(CKR.CKR_TOKEN_NOT_PRESENT));
                return true;
            }, false);
        }

        public bool SeleccionTokenPorFiltro(InfoTokens filtros)
        {
            return Ejecutar(() =>
            {
                List<InfoToken> lista = (filtros ?? new InfoTokens()).ToList();
                Seleccionar(Primero(t => lista.Count == 0 || lista.Any(f => Coincide(t, f.fabricante, f.modelo, f.etiqueta)
                    && (string.IsNullOrEmpty(f.numeroserie) || t.numeroserie.StartsWith(f.numeroserie))
                    && (t.flags & f.flags) == f.flags)) ?? throw Fallo(CKR.CKR_TOKEN_NOT_PRESENT));
                return true;
            }, false);
        }

        public bool ObtenerInfoToken(valor valor)
        {
            return Ejecutar(() =>
            {
                // El texto de entrada queda en valor.valor hasta que se sepa la respuesta
                string texto = valor.valor?.ToString();
                valor.valor = texto;
                InfoToken t = Presentes().Select(Info).FirstOrDefault(i => i.numeroserie == texto || i.etiqueta == texto);
                if (t == null) throw Fallo(CKR.CKR_TOKEN_NOT_PRESENT);
                valor.valor = string.Join(";", t.etiqueta, t.fabricante, t.modelo, t.numeroserie, t.flags);
                return true;
            }, false);
        }

        public bool BloquearExtraerSmartCard(bool activarBloqueo)
        {
            return Ejecutar(() =>
            {
                bloqueos[Slot().SlotId] = activarBloqueo;
                return true;
            }, false);
        }

        #endregion

        #region Inicializacion y PIN

        /// <summary>
        /// Termina el login en vigor, si lo hay.
        /// </summary>
        private static void Salir(ISession s)
        {
            try
            {
                s.Logout();
            }
            catch (Pkcs11Exception)
            {
            }
        }

        public bool InicializarToken(string puk, string nuevoPuk, string nuevoPin, object etiqueta)
        {
            return Ejecutar(() =>
            {
                Slot();
                CerrarSesion();
                // Type.Missing (o nada): se conserva la etiqueta actual
                slot.InitToken(puk, etiqueta as string ?? slot.GetTokenInfo().Label.Trim());
                sesion = slot.OpenSession(SessionType.ReadWrite);
                sesion.Login(CKU.CKU_SO, puk);
                try
                {
                    sesion.InitPin(nuevoPin);
                    if (!string.IsNullOrEmpty(nuevoPuk)) sesion.SetPin(puk, nuevoPuk);
                }
                finally
                {
                    Salir(sesion);
                }
                return true;
            }, false);
        }

        public bool Login(string pin)
        {
            return Ejecutar(() =>
            {
                ISession s = Sesion();
                Salir(s);
                s.Login(CKU.CKU_USER, pin);
                return true;
            }, false);
        }

        private void CambiarPinUsuario(string antiguo, string nuevo)
        {
            Sesion().SetPin(antiguo, nuevo);
        }

        /// <summary>
        /// Entra como SO con el PUK, hace la acción y sale.
        /// </summary>
        private void ComoSO(string puk, Action<ISession> accion)
        {
            ISession s = Sesion();
            Salir(s);
            s.Login(CKU.CKU_SO, puk);
            try
            {
                accion(s);
            }
            finally
            {
                Salir(s);
            }
        }

        private void CambiarPukSO(string antiguo, string nuevo)
        {
            ComoSO(antiguo, s => s.SetPin(antiguo, nuevo));
        }

        private void DesbloquearPinSO(string puk, string nuevoPin)
        {
            ComoSO(puk, s => s.InitPin(nuevoPin));
        }

        public bool CambiarPIN(string antiguo, string nuevo)
        {
            return Ejecutar(() => { CambiarPinUsuario(antiguo, nuevo); return true; }, false);
        }

        public bool CambiarPUK(string antiguo, string nuevo)
        {
            return Ejecutar(() => { CambiarPukSO(antiguo, nuevo); return true; }, false);
        }

        public bool DesbloquearPIN(string puk, string nuevoPin)
        {
            return Ejecutar(() => { DesbloquearPinSO(puk, nuevoPin); return true; }, false);
        }

        /// <summary>
        /// La ventana que pide datos al usuario: lee del fichero INDRATOKEN_VENTANA un campo por
        /// línea. Sin variable, sin fichero o con menos líneas, el usuario ha cancelado.
        /// </summary>
        private static string[] Ventana(int campos)
        {
            string ruta = Environment.GetEnvironmentVariable("INDRATOKEN_VENTANA");
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) throw Fallo(CKR.CKR_FUNCTION_CANCELED);
            string[] lineas = File.ReadAllLines(ruta);
            if (lineas.Length < campos) throw Fallo(CKR.CKR_FUNCTION_CANCELED);
            return lineas;
        }

        public bool UsuarioCambiarPIN()
        {
            return Ejecutar(() => { string[] v = Ventana(2); CambiarPinUsuario(v[0], v[1]); return true; }, false);
        }

        public bool UsuarioCambiarPUK()
        {
            return Ejecutar(() => { string[] v = Ventana(2); CambiarPukSO(v[0], v[1]); return true; }, false);
        }

        public bool UsuarioDesbloquearPIN()
        {
            return Ejecutar(() => { string[] v = Ventana(2); DesbloquearPinSO(v[0], v[1]); return true; }, false);
        }

        public bool MixtoCambiarPIN(string pin)
        {
            return Ejecutar(() => { DesbloquearPinSO(Ventana(1)[0], pin); return true; }, false);
        }

        public bool MixtoCambiarPUK(string puk)
        {
            return Ejecutar(() => { CambiarPukSO(Ventana(1)[0], puk); return true; }, false);
        }

        public bool MixtoDesbloquearPIN(string puk)
        {
            return Ejecutar(() => { DesbloquearPinSO(puk, Ventana(1)[0]); return true; }, false);
        }

        #endregion
    }
}
