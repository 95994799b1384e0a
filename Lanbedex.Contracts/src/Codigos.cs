namespace Lanbedex.Contracts;

/// <summary>
/// Estados del caso, en el orden en que se listan en pantalla.
/// </summary>
public static class Estados
{
    public const byte Nuevo = 1;
    public const byte Atencion = 2;
    public const byte Test = 3;
    public const byte RevisionUsuario = 4;
    public const byte StandBy = 5;
    public const byte Cerrado = 6;
}

/// <summary>
/// Tipo del caso: Incidente se muestra como INC; cualquier otro es requerimiento (RQ).
/// </summary>
public static class Tipos
{
    public const byte Incidente = 2;
}

public enum EstadoPeriodo : byte
{
    Abierto = 1,
    Consolidado = 2,
    Facturado = 3,
}

public enum RolUsuario : byte
{
    Gerente = 1,
}
