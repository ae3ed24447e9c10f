/*
 * Helpers that look up a CNPJ in a text file beside the executable, returning false if the file is
 * missing, and that normalize 15-digit NFS-e numbers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            string arquivo = Path.Combine(AppContext.BaseDirectory, "ParamNumeroNotaPrefeitura.txt");
            return File.Exists(arquivo) && File.ReadAllLines(arquivo).Any(linha => linha.Trim() == cnpj);
        }

        public static string retornaNumeroNfse(string numero)
        {
            if (!Regex.IsMatch(numero, "^[0-9]{15}$"))
                return numero;
            // Example: "123400000000567" matches, Substring(4) is "00000000567", and parsing gives
            // "567"; any other input comes back unchanged.
            return long.Parse(numero.Substring(4)).ToString();
        }
    }
}
