/*
 * Throws NotSupportedException that names the operation, for operations a provider does not offer.
 */
using System;

namespace nfsecomum
{
    public static class Rotinas
    {
        public static void OperacaoNaoImplementada(string operacao)
        {
            throw new NotSupportedException("O provedor não oferece a operação " + operacao + ".");
        }
    }
}
