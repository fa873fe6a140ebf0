namespace LandeNo.Player.Controller;

/// <summary>
/// Volume text.
/// </summary>
public static class VolumePresentation{
 /// <summary>Formats the normalized volume as a whole percentage, showing zero when muted.</summary>
 public static string Label(double volume,bool muted)=>Math.Round((muted?0:Math.Clamp(volume,0,1))*100,MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture)+'%';
}
