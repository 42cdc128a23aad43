namespace PctCore.Deposito;

/// <summary>
/// Lo schema XSD di un tipo di atto: nome, archivio, file dello schema e namespace.
/// </summary>
public sealed record SchemaAtti(
    string Nome, string Zip, string Xsd, string Ns, string NsTipi, string NsAllegati);
