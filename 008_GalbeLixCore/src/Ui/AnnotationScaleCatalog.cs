using System.Collections.Generic;
using System.Globalization;

namespace GalbeLix.Core.Ui;

// separate title from factor so AnnotationScale arithmetic never has to
// parse "1:2"-shaped strings; the label doubles as the display text.
public readonly record struct AnnotationScaleItem(string Label, double Factor)
{
	public override string ToString() => Label;
}

// Standard annotation scale list; Format/IndexOf map a factor back to its row.
public static class AnnotationScaleCatalog
{
	public static IReadOnlyList<AnnotationScaleItem> Standard { get; } =
	[
		new AnnotationScaleItem("1:1",   1),
		new AnnotationScaleItem("1:2",   2),
		new AnnotationScaleItem("1:5",   5),
		new AnnotationScaleItem("1:10",  10),
		new AnnotationScaleItem("1:20",  20),
		new AnnotationScaleItem("1:25",  25),
		new AnnotationScaleItem("1:50",  50),
		new AnnotationScaleItem("1:100", 100),
		new AnnotationScaleItem("1:200", 200),
		new AnnotationScaleItem("1:500", 500),
		new AnnotationScaleItem("2:1",   0.5)
	];

	// Fallback for factors outside the standard catalog (a 1:37 zoom, say) —
	// keeps the chip honest instead of snapping back to 1:1.
	public static string Format(double factor)
	{
		foreach (var item in Standard)
		{
			// Compares within 1e-9 rather than with ==, so a factor that drifted slightly through
			// rounding still finds its row.
			if (System.Math.Abs(item.Factor - factor) < 1e-9) return item.Label;
		}

		// Invariant culture keeps a dot as the decimal separator, and "0.####" drops trailing
		// zeros: 37 gives "37" and 2.5 gives "2.5".
		return factor.ToString("0.####", CultureInfo.InvariantCulture);
	}

	public static int IndexOf(double factor)
	{
		for (int i = 0; i < Standard.Count; i++)
		{
			if (System.Math.Abs(Standard[i].Factor - factor) < 1e-9) return i;
		}

		// -1 means the factor has no row in Standard.
		return -1;
	}
}
