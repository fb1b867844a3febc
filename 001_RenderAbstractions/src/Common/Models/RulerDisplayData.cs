namespace Render.Abstractions.Common.Models;

/// <summary>
/// Данные для отображения линейки (ruler).
/// </summary>
public readonly struct RulerDisplayData
{
	/// <summary>Строка отображения числа пунктов.</summary>
	public string PointsText { get; init; }
	/// <summary>Строка отображения процента.</summary>
	public string PercentText { get; init; }
	/// <summary>Строка отображения PnL.</summary>
	public string PnlText { get; init; }
	/// <summary>Строка отображения суммы объёма.</summary>
	public string VolumeSumText { get; init; }
	/// <summary>Y-позиция центра строки.</summary>
	public int RowCenterY { get; init; }
	/// <summary>Высота строки для вертикального центрирования.</summary>
	public int RowHeight { get; init; }
}
