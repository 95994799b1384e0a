/*
 * Login input with a user name and key, plus the signed-in user's name and numeric role; neither
 * shape holds a password hash.
 */
namespace Lanbedex.Contracts;

public sealed class LoginRequest
{
    public string Login { get; set; } = "";
    public string Clave { get; set; } = "";
}

// ===================================
// USUARIO ACTUAL
// ===================================
public sealed class UsuarioActual
{
    public int SecUserID { get; set; }
    public string Login { get; set; } = "";
    public string NombreCompleto { get; set; } = "";
    public byte Rol { get; set; }
}
