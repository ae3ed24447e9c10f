/*
 * Validates a loaded document against one XSD from the base directory, collecting every reported
 * message before logging them and throwing one exception.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        public static void ValidaXML(string targetNamespace, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas.Add(targetNamespace, Path.Combine(AppContext.BaseDirectory, arquivoXsd));

            StringBuilder erros = new StringBuilder();
            // Because a handler is supplied, Validate reports errors and warnings to it instead of
            // throwing, so all of them are gathered and any one counts as a failure.
            doc.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
            {
                Log.WriteLine("XML inválido pelo schema " + arquivoXsd + "\r\n" + erros);
                throw new XmlSchemaValidationException("XML inválido pelo schema " + arquivoXsd + ": " + erros);
            }
        }
    }
}
