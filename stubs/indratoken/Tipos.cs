// Stand-in for the indratoken COM library (a Windows COM server that can't be had here):
// the value types that Wrapper.cs uses, with only the members that it calls.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace indratoken
{
    /// <summary>
    /// Objeto de salida: un miembro no puede llamarse como su clase, así que valor es una interfaz
    /// con coclase, y "new valor()" crea un valorClass.
    /// </summary>
    [ComImport, Guid("6A1E5C0B-3F0D-4C2E-9B7A-2D1F4E8C9A01"), CoClass(typeof(valorClass))]
    public interface valor
    {
        object valor { get; set; }
    }

    public class valorClass : valor
    {
        public object valor { get; set; }
    }

    /// <summary>
    /// Uso de la clave: el código sólo lo convierte desde y hacia int (valores de X509KeyUsageFlags).
    /// </summary>
    public enum tipoUsoClave
    {
        ninguno = 0
    }

    public class certificado
    {
        public string asunto { get; set; }
        public string clavepublica { get; set; }
        public string emisor { get; set; }
        public string hash { get; set; }
        public string numeroserie { get; set; }
        public string pkid { get; set; }
        public string politica { get; set; }
        public int usodeclave { get; set; }
        public string usoextendidoclave { get; set; }
        public string validodesde { get; set; }
        public string validohasta { get; set; }
        public string valorbinario { get; set; }
    }

    /// <summary>
    /// Campos de CK_TOKEN_INFO.
    /// </summary>
    public class InfoToken
    {
        public string etiqueta { get; set; }
        public string fabricante { get; set; }
        public string modelo { get; set; }
        public string numeroserie { get; set; }
        public uint flags { get; set; }
    }

    public class InfoTokens : IEnumerable<InfoToken>
    {
        private readonly List<InfoToken> lista = new List<InfoToken>();

        public void Add(InfoToken token)
        {
            lista.Add(token);
        }

        public IEnumerator<InfoToken> GetEnumerator()
        {
            return lista.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return lista.GetEnumerator();
        }
    }

    public interface IFiltro2
    {
        bool notasunto { get; set; }
        bool notemisor { get; set; }
        bool notnumerodeserie { get; set; }
        bool notpolitica { get; set; }
        bool notusodeclave { get; set; }
        bool notusoextendidoclave { get; set; }
        bool notvalidodesde { get; set; }
        bool notvalidohasta { get; set; }
    }

    /// <summary>
    /// Criterios de búsqueda de certificados; cada set_X guarda el valor y su marca "not".
    /// </summary>
    public class Filtro : IFiltro2
    {
        internal string asunto, emisor, numeroserie, politica, usoextendidoclave, validodesde, validohasta;
        internal tipoUsoClave usodeclave;

        public bool notasunto { get; set; }
        public bool notemisor { get; set; }
        public bool notnumerodeserie { get; set; }
        public bool notpolitica { get; set; }
        public bool notusodeclave { get; set; }
        public bool notusoextendidoclave { get; set; }
        public bool notvalidodesde { get; set; }
        public bool notvalidohasta { get; set; }

        public void set_asunto(bool not, string value) { notasunto = not; asunto = value; }
        public void set_emisor(bool not, string value) { notemisor = not; emisor = value; }
        public void set_numeroserie(bool not, string value) { notnumerodeserie = not; numeroserie = value; }
        public void set_politica(bool not, string value) { notpolitica = not; politica = value; }
        public void set_usoextendidoclave(bool not, string value) { notusoextendidoclave = not; usoextendidoclave = value; }
        public void set_validodesde(bool not, string value) { notvalidodesde = not; validodesde = value; }
        public void set_validohasta(bool not, string value) { notvalidohasta = not; validohasta = value; }

        public string get_asunto(bool not) { return asunto; }
        public string get_emisor(bool not) { return emisor; }
        public string get_numeroserie(bool not) { return numeroserie; }
        public string get_politica(bool not) { return politica; }
        public string get_usoextendidoclave(bool not) { return usoextendidoclave; }
        public string get_validodesde(bool not) { return validodesde; }
        public string get_validohasta(bool not) { return validohasta; }

        public tipoUsoClave this[bool not]
        {
            get { return usodeclave; }
            set { notusodeclave = not; usodeclave = value; }
        }
    }
}
