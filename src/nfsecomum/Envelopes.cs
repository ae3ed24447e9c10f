/*
 * Wrapper classes that each hold one request object in a public field; Programa.LeEnvio fills them
 * and Executa casts to them before calling the plugin.
 */
namespace nfsecomum
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
    }
}
