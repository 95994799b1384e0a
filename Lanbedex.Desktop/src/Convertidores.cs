/*
 * WPF value converters that turn status codes, type codes, hex colors, hour values and flags into
 * text, brushes, heights and visibility for bindings. Each reads the bound value through
 * System.Convert, so a value outside the target type's range throws, and unknown codes fall to a
 * default branch. Every ConvertBack except the hours one throws NotSupportedException, so these
 * suit one-way bindings only.
 */
namespace Lanbedex.Desktop {
public sealed class EstadoTextoConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Public and static so code can get the same label outside a binding; any code not listed
    /// shows "?".
    /// </summary>
    public static string Texto(byte estado) => estado switch {
        Estados.Nuevo => "NUEVO", Estados.Atencion => "EN ATENCIÓN", Estados.Test => "TEST",
        Estados.RevisionUsuario => "REVISIÓN USUARIO", Estados.StandBy => "STAND BY",
        Estados.Cerrado => "CERRADO", _ => "?",
    };
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => Texto(System.Convert.ToByte(value));
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

public sealed class EstadoFondoConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Test and RevisionUsuario share one brush; Nuevo, Atencion and any unknown code fall to the
    /// default brush.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => System.Convert.ToByte(value) switch {
        Estados.Cerrado => new SolidColorBrush(Color.FromRgb(198, 242, 216)),
        Estados.Test or Estados.RevisionUsuario => new SolidColorBrush(Color.FromRgb(255, 236, 174)),
        Estados.StandBy => new SolidColorBrush(Color.FromRgb(232, 236, 244)),
        _ => new SolidColorBrush(Color.FromRgb(210, 236, 255)),
    };
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

public sealed class TipoTextoConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Only Incidente reads INC; every other value, known or not, reads RQ.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) => System.Convert.ToByte(value) == Tipos.Incidente ? "INC" : "RQ";
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

public sealed class ColorHexConverter : System.Windows.Data.IValueConverter {
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) {
        var hex = value as string;
        // A null, non-string or blank value uses a fixed fallback color; a malformed hex string
        // makes ConvertFromString throw.
        if (string.IsNullOrWhiteSpace(hex)) hex = "#5D5D5D";
        var color = (Color)ColorConverter.ConvertFromString(hex);
        // With parameter "suave" the color keeps its RGB but gets alpha 34 of 255, about 13%
        // opacity; any other parameter returns the parsed color unchanged.
        return (string?)p == "suave"
            ? new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B))
            : new SolidColorBrush(color);
    }
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

// Barra vertical del gráfico: máximo 12 horas de alto, pase lo que pase.
public sealed class AlturaBarraConverter : System.Windows.Data.IValueConverter {
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c) {
        var horas = System.Convert.ToDouble(value);
        // Hours are capped at 12 and scaled by 10, with a floor of 3 so short bars stay visible:
        // 0.1 h gives 3, 5 h gives 50, 20 h gives 120.
        return System.Math.Max(3, System.Math.Min(horas, 12) * 10);
    }
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

// Horas: "1.25" o "1,25" → decimal; decimal → texto con dos decimales.
public sealed class HorasFlexibleConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// A boxed decimal is used directly, other numbers go through Convert.ToDecimal; 1.5 shows as
    /// 1.50 or 1,50 depending on the current culture.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => (value as decimal? ?? System.Convert.ToDecimal(value)).ToString("0.00",
            System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Spaces are removed and commas become dots before an invariant parse, so "1,25" and "1 234,5"
    /// read as 1.25 and 1234.5; "1.234,5" becomes "1.234.5", fails, and like empty or non-string
    /// input yields 0 rather than a binding error.
    /// </summary>
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => decimal.TryParse((value as string ?? "").Trim().Replace(" ", "").Replace(',', '.'),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var h)
        ? h : 0m;
}
public sealed class CeroEsVisibleConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Only zero shows the element; any other count collapses it.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) == 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
public sealed class FondoEstadoCatConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Only 1 counts as active here and in the two converters below; 0 or any other value gets the
    /// inactive style.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) == 1 ? new SolidColorBrush(Color.FromRgb(222, 247, 234)) : new SolidColorBrush(Color.FromRgb(255, 227, 227));
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
public sealed class TintaEstadoCatConverter : System.Windows.Data.IValueConverter {
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) == 1 ? new SolidColorBrush(Color.FromRgb(23, 122, 72)) : new SolidColorBrush(Color.FromRgb(176, 36, 24));
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
public sealed class TextoEstadoCatConverter : System.Windows.Data.IValueConverter {
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) == 1 ? "activo" : "inactivo";
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
public sealed class EstadoPeriodoTextoConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Only Consolidado and Facturado are matched; any other number, unknown ones included, reads
    /// abierto.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) switch { (int)EstadoPeriodo.Consolidado => "consolidado", (int)EstadoPeriodo.Facturado => "facturado", _ => "abierto" };
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
public sealed class EstadoPeriodoFondoConverter : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Uses the same three-way split as the text converter above, so labels and backgrounds stay
    /// paired.
    /// </summary>
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => System.Convert.ToInt32(value) switch { (int)EstadoPeriodo.Consolidado => new SolidColorBrush(Color.FromRgb(255, 236, 174)), (int)EstadoPeriodo.Facturado => new SolidColorBrush(Color.FromRgb(222, 247, 234)), _ => new SolidColorBrush(Color.FromRgb(210, 236, 255)) };
    public object ConvertBack(object v, System.Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}

// Muestra ▶ Iniciar o ⏸ Pausar según si la actividad está corriendo.
public sealed class TextoPausa : System.Windows.Data.IValueConverter {
    /// <summary>
    /// Shared instance for use from code or x:Static without declaring a resource.
    /// </summary>
    public static readonly TextoPausa Instancia = new();
    /// <summary>
    /// Only a boxed true shows Pausar; false, null or a non-bool value shows Iniciar.
    /// </summary>
    public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
        => value is true ? "⏸  Pausar" : "▶  Iniciar";
    public object ConvertBack(object value, Type t, object p, System.Globalization.CultureInfo c) => throw new System.NotSupportedException();
}
}
