/*
 * Holds a small, case-insensitive string dictionary that is built once, lazily, and then only
 * read. Every public member except EstaInicializado calls Inicializar first, so callers need no
 * set-up call. Lookups walk all entries and match substrings, and they return an empty string
 * rather than null when nothing matches.
 */
using System;
using System.Collections.Generic;

namespace Velmera.Diagnostics
{
    /// <summary>
    /// Repositorio de conocimiento embebido en memoria, consultable por clave o por fabricante.
    /// </summary>
    public static class VelmeraEmbeddedKnowledgeEngine
    {
        /// <summary>
        /// Stays null until Inicializar publishes a fully filled dictionary; after that it is never
        /// replaced or changed.
        /// </summary>
        private static Dictionary<string, string> _inMemoryKb = null;
        private static readonly object _syncLock = new object();

        /// <summary>
        /// Comprueba si el repositorio local está activo y cargado en memoria.
        /// </summary>
        public static bool EstaInicializado
        {
            get
            {
                // Does not trigger loading, so this reads false until some other member has called
                // Inicializar.
                return _inMemoryKb != null && _inMemoryKb.Count > 0;
            }
        }

        /// <summary>
        /// Cantidad total de entradas cargadas en el repositorio.
        /// </summary>
        public static int TotalDocumentos
        {
            get
            {
                Inicializar();
                return _inMemoryKb != null ? _inMemoryKb.Count : 0;
            }
        }

        /// <summary>
        /// Carga en memoria las entradas base del repositorio (CIS Benchmark y fabricantes SNMP).
        /// </summary>
        public static void Inicializar()
        {
            // This check skips the lock once loading is done; the second check inside the lock
            // stops two racing threads from both building the dictionary.
            if (_inMemoryKb != null) return;

            lock (_syncLock)
            {
                if (_inMemoryKb != null) return;

                // Se publica solo ya cargado, para que otro hilo nunca vea el diccionario a medio llenar.
                var kb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                kb["CIS_BENCHMARK_V2"] = "VELMERA_KB_ACTIVE_V2";
                kb["OID_SNMP_VENDORS"] = "CISCO,FORTINET,PALOALTO,HPE,DELL,HITACHI,SYNOLOGY,QNAP";
                _inMemoryKb = kb;
            }
        }

        /// <summary>
        /// Obtiene el valor de la primera entrada cuya clave contiene el término indicado.
        /// </summary>
        public static string Consultar(string terminoOClave)
        {
            Inicializar();
            if (_inMemoryKb == null || string.IsNullOrEmpty(terminoOClave)) return "";

            // Matching is a case-insensitive substring search, so "v2" finds the benchmark key and
            // "oid" finds the vendor key; when several keys match, the one returned depends on
            // dictionary enumeration order.
            string key = terminoOClave.ToLowerInvariant();
            foreach (var kv in _inMemoryKb)
            {
                if (kv.Key.ToLowerInvariant().Contains(key))
                {
                    return kv.Value;
                }
            }

            return "";
        }

        /// <summary>
        /// Localiza la primera entrada OID cuyo valor contiene el fabricante indicado.
        /// </summary>
        public static string BuscarOidVendor(string vendor)
        {
            Inicializar();
            if (_inMemoryKb == null || string.IsNullOrEmpty(vendor)) return "";

            string key = vendor.ToLowerInvariant();
            foreach (var kv in _inMemoryKb)
            {
                // Only keys containing "oid" are checked, and the whole value is returned, so
                // "fortinet" yields the full comma-separated vendor list, not a single name.
                if (kv.Key.ToLowerInvariant().Contains("oid") && kv.Value.ToLowerInvariant().Contains(key))
                {
                    return kv.Value;
                }
            }

            return "";
        }
    }
}
