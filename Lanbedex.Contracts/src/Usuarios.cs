namespace Lanbedex.Contracts;

/// <summary>
/// Un usuario tal como lo lista el gerente. Sin el password: ni el hash viaja
/// al cliente nunca, ni por accidente.
/// </summary>
public sealed class UsuarioFila
{
    /// <summary>
    /// The password and its hash are left out on purpose so they are never sent to the client.
    /// </summary>
    public int SecUserID { get; set; }
    public string Login { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public string? Correo { get; set; }
    public byte Rol { get; set; }
    public byte Status { get; set; }
}

/// <summary>
/// Lo que se manda al crear un usuario. El login y la clave los escribe el
/// gerente (o se los manda la persona); el servidor es quien les pondrá sal.
/// </summary>
public sealed class CrearUsuarioRequest
{
    public string Login { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public string? Correo { get; set; }
    public string Clave { get; set; } = "";
    /// <summary>
    /// New users default to role 2 unless the request sets another.
    /// </summary>
    public byte Rol { get; set; } = 2;
}

/// <summary>
/// Cambio de clave que hace la propia persona. Sin la actual no deja cambiarla.
/// </summary>
public sealed class CambiarClaveRequest
{
    /// <summary>
    /// ClaveActual must match before ClaveNueva is accepted.
    /// </summary>
    public int SecUserID { get; set; }
    public string ClaveActual { get; set; } = "";
    public string ClaveNueva { get; set; } = "";
}
