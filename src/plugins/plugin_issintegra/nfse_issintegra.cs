/*
 * Defines XML serialization classes for the batch-send, batch-query, query-by-RPS, NFS-e query and
 * cancellation requests and their responses. Root classes carry an XmlRoot namespace, and nested
 * elements without their own namespace are written in that same namespace. Optional value-type
 * fields are paired with ignored Specified flags. Fields that can hold one of several elements
 * pick the element name either from the runtime type of an object field or from a parallel
 * choice-identifier enum.
 */
using System;
using System.Xml.Serialization;

namespace nfse_issintegra
{
    /// <summary>
    /// Shares its name with the nfsetipos type that Programa uses, but it is a separate type in
    /// this namespace.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    /// <summary>
    /// Id and versao are written as attributes of LoteRps. XmlArrayItem makes ListaRps a wrapper
    /// element with one Rps child per array entry. QuantidadeRps is a separate int and is not
    /// computed from the array length.
    /// </summary>
    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        [XmlAttribute]
        public string versao;
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
    }

    public class tcRps
    {
        public tcInfRps InfRps;
    }

    /// <summary>
    /// Value-type fields such as NaturezaOperacao and Status are always written, as 0 if unset.
    /// RegimeEspecialTributacao is written only when its Specified flag is true, and
    /// deserialization sets that flag when the element is present. Null references such as
    /// RpsSubstituido are omitted.
    /// </summary>
    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    /// <summary>
    /// CodigoCnae is optional through its flag; CodigoMunicipio has no flag and is always written.
    /// </summary>
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    /// <summary>
    /// Only ValorServicos and IssRetido lack Specified flags, so they are always written. Every
    /// other amount appears only when its flag is true: ValorDeducoes = 10 with
    /// ValorDeducoesSpecified left false produces no ValorDeducoes element.
    /// </summary>
    public class tcValores
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore]
        public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore]
        public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    /// <summary>
    /// Member names must equal the element names Cnpj and Cpf, because XmlChoiceIdentifier maps
    /// each enum value to the element of the same name.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    /// <summary>
    /// Item holds the number text, and ItemElementName decides whether it is written as Cnpj or
    /// Cpf. Both elements are strings, so the type alone cannot decide; setting ItemElementName =
    /// Cpf emits a Cpf element.
    /// </summary>
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    /// <summary>
    /// CodigoMunicipio and Cep are omitted unless their Specified flags are true.
    /// </summary>
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public int Cep;
        [XmlIgnore]
        public bool CepSpecified;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string NumeroNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    /// <summary>
    /// Names must match the four element names allowed in EnviarLoteRpsResposta.Items, for the same
    /// reason as ItemChoiceType.
    /// </summary>
    public enum ItemsChoiceType3
    {
        NumeroLote,
        DataRecebimento,
        Protocolo,
        ListaMensagemRetorno,
    }

    /// <summary>
    /// Items and ItemsElementName are parallel arrays: entry i of Items is named by entry i of
    /// ItemsElementName. This is needed because NumeroLote and Protocolo are both strings. A reply
    /// with Protocolo then DataRecebimento gives Items = {string, DateTime} and ItemsElementName =
    /// {Protocolo, DataRecebimento}.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class EnviarLoteRpsResposta
    {
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    /// <summary>
    /// XmlElement on the array writes repeated MensagemRetorno elements directly, with no extra
    /// wrapper element.
    /// </summary>
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    /// <summary>
    /// Per-RPS variant of the message list, where each message also carries the RPS identification.
    /// </summary>
    public class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public class tcMensagemRetornoLote
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public string Codigo;
        public string Mensagem;
    }

    /// <summary>
    /// Item holds either the note list or the error list. With no choice identifier, its runtime
    /// type picks the element name, so after deserializing, a type test tells which one arrived.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarLoteRpsResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ConsultarNfseResposta
    {
        [XmlElement("ListaNfse", typeof(ConsultarNfseRespostaListaNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    /// <summary>
    /// Holds a single CompNfse, unlike ConsultarLoteRpsRespostaListaNfse, which holds an array.
    /// </summary>
    public class ConsultarNfseRespostaListaNfse
    {
        public tcCompNfse CompNfse;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class CancelarNfseResposta
    {
        [XmlElement("Cancelamento", typeof(tcCancelamentoNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
    }

    /// <summary>
    /// Echoes the cancellation request together with the cancellation time.
    /// </summary>
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHoraCancelamento;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    /// <summary>
    /// Id is an attribute. The DateTime fields and numeric codes have no Specified flags, so each
    /// is always written.
    /// </summary>
    public class tcInfNfse
    {
        [XmlAttribute]
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}
