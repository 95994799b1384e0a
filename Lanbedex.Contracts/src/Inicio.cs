namespace Lanbedex.Contracts;

/// <summary>
/// Lo que necesita la pantalla de entrada: lo que requiere atención, agrupado
/// para leerse de un vistazo. El cliente no calcula ninguno de estos números;
/// solo los acomoda en el tablero.
/// </summary>
public sealed class InicioResumen
{
    public List<InicioClienteFila> Clientes { get; set; } = new();
    public List<InicioFacturaFila> Facturacion { get; set; } = new();
    public List<InicioCasoFila> Quietos { get; set; } = new();
    public KpisInicio Kpis { get; set; } = new();
}

/// <summary>
/// Los números de la fila de arriba: los del analista entrando. La carga del
/// equipo completo no vive aquí — ya la dan Periodos y Usuarios.
/// </summary>
public sealed class KpisInicio
{
    public int MisAbiertos { get; set; }
    public int NuevosSinTocar { get; set; }
}

/// <summary>
/// Una tarjeta del tablero: un cliente y su periodo en curso. El cliente sale
/// siempre; el periodo, si hay contrato vigente.
/// </summary>
public sealed class InicioClienteFila
{
    public int ClienteID { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";

    // Puede faltar: un cliente sin periodo los trae en null.
    public int? PeriodoID { get; set; }
    public byte? Numero { get; set; }
    public int? Anio { get; set; }
    public DateTime? FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    public decimal? MetaHoras { get; set; }

    // NUNCA son null: un cliente sin periodo cuenta 0.
    public decimal Horas { get; set; }
    public decimal TranscurridoPct { get; set; }
    public int CasosAbiertos { get; set; }
    public int PendientesFacturar { get; set; }

    // ---------------------------------------------------------
    // Lo que la pantalla muestra — calculado, no guardado.
    // ---------------------------------------------------------
    public string PeriodoTexto
    {
        get
        {
            // A client without any period shows this text instead of a period label.
            if (Numero is null) return "sin periodos";
            if (FechaFin is null) return $"P{Numero} · {Anio}";
            // Only the date parts are compared, so a period ending today gives 0 days left, not a
            // negative count.
            var dias = (FechaFin.Value.Date - DateTime.Today).Days;
            // Negative days are flipped to read as days since expiry, e.g. -3 becomes "venció hace
            // 3 días".
            var cuando = dias >= 0 ? $"quedan {dias} días" : $"venció hace {-dias} días";
            return $"P{Numero} · {Anio} · {cuando}";
        }
    }

    /// <summary>
    /// Capped at 100 so overshooting the target never shows more than full; e.g. 30 of 40 hours
    /// gives 75.
    /// </summary>
    public double AvancePct => MetaHoras is > 0
        ? Math.Min(100, (double)(Horas / MetaHoras.Value) * 100)
        : 0;

    /// <summary>
    /// Without a positive target only the logged hours are shown, since there is no percentage to
    /// give.
    /// </summary>
    public string DatosHoras => MetaHoras is > 0
        ? $"{Horas:0.00} de {MetaHoras:0} hrs ({AvancePct:0}%)"
        : $"{Horas:0.00} hrs registradas";

    public string DatosPeriodo => $"periodo al {TranscurridoPct:0}%";

    public string DatosAbiertos =>
        CasosAbiertos == 1 ? "1 caso abierto" : $"{CasosAbiertos} casos abiertos";

    /// <summary>
    /// El ritmo en porcentaje: 100 va parejo, menos va atrasado. Es la misma
    /// métrica del aviso de cierre, para que los dos digan lo mismo.
    /// </summary>
    public double Ritmo => TranscurridoPct <= 0 ? 100 : AvancePct / (double)TranscurridoPct * 100;

    /// <summary>
    /// El semáforo del tablero. Mira lo pendiente de facturar, el vencimiento y
    /// las horas contra el calendario: si hay casos abiertos o el cliente no
    /// mandó correos no es una alerta, y el color tiene que querer decir siempre
    /// lo mismo.
    /// </summary>
    public string Semaforo
    {
        get
        {
            // Unbilled periods or an expired period win over any pace check.
            if (PendientesFacturar > 0 || (FechaFin is { } fin && fin.Date < DateTime.Today))
                return "rojo";
            // El ámbar solo aplica con meta: sin meta no hay contra qué medir.
            // Umbral de la especificación, de los dos lados.
            if (MetaHoras is > 0 && TranscurridoPct > 15 && Ritmo < 70)
                return "ambar";
            // Green also covers clients with no target and the early part of a period, up to 15%
            // elapsed.
            return "verde";
        }
    }

    /// <summary>
    /// El aviso en palabras llanas, o null. Los umbrales son los de la
    /// especificación (§17): ritmo &lt; 70% con el periodo más que iniciado.
    /// </summary>
    public string? Aviso
    {
        get
        {
            // Plural suffixes are added only when the count is not exactly 1.
            if (PendientesFacturar > 0)
                return $"⚠ {PendientesFacturar} periodo{(PendientesFacturar == 1 ? "" : "s")} vencido{(PendientesFacturar == 1 ? "" : "s")} sin facturar";
            if (FechaFin is { } fin && fin.Date < DateTime.Today)
                return "⚠ el periodo venció y sigue abierto";
            // Pace warnings only follow amber, so the text and the colour always agree.
            if (Semaforo != "ambar") return null;
            // With no progress at all the ratio cannot be computed, so a fixed 9.9 is shown
            // instead; e.g. 40% elapsed at 10% progress reads 4.0×.
            var vecesMasLento = AvancePct > 0 ? (double)TranscurridoPct / AvancePct : 9.9;
            return $"⚠ ritmo {Ritmo:0}%: vas {vecesMasLento:0.0}× más lento que el calendario";
        }
    }
}

public sealed class InicioFacturaFila
{
    public int ClienteID { get; set; }
    public string Cliente { get; set; } = "";
    public int PeriodoID { get; set; }
    public byte Numero { get; set; }
    public int Anio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Days past FechaFin for a period still waiting to be billed.
    /// </summary>
    public int DiasVencido { get; set; }
    public decimal Horas { get; set; }
    public byte Estado { get; set; }
}

public sealed class InicioCasoFila
{
    public int CasoID { get; set; }
    public string Codigo { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Asunto { get; set; } = "";
    public byte Estado { get; set; }
    public DateTime? UltimaActividad { get; set; }
    public DateTime Registrado { get; set; }

    // -------------------------------------------------
    // Días sin horas o correos: desde el último movimiento, y si el caso
    // nunca tuvo ninguno, desde que se registró.
    // -------------------------------------------------
    public int DiasQuieto => (DateTime.Today - (UltimaActividad ?? Registrado).Date).Days;

    /// <summary>
    /// Two weeks or more without movement marks the case as critical.
    /// </summary>
    public bool EsCritico => DiasQuieto >= 14;               // el umbral de la especificación

    public string QuietoTexto =>
        UltimaActividad is null && DiasQuieto <= 3 ? "nuevo" :
        EsCritico ? $"{DiasQuieto} días quieto" : $"{DiasQuieto} día{(DiasQuieto == 1 ? "" : "s")}";
}
