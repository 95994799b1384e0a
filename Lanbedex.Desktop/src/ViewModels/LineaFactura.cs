/*
 * An immutable record that groups a client's ID and name with text, hours and a flag.
 */
namespace Lanbedex.Desktop.ViewModels;

/// <summary>
/// Hours are kept as a string, and equality compares all five fields by value.
/// </summary>
public sealed record LineaFactura(int ClienteID, string Cliente, string Texto, string Horas, bool Roja);
