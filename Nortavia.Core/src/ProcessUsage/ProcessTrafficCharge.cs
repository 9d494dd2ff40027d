/*
 * Converts byte counts to charged amounts at Factor, splitting the charge so upload and download
 * add up to the floor of the combined charge.
 */
namespace Nortavia.Core.ProcessUsage;

/// <summary>
/// Charge at a fixed factor per direction, each rounded down. When the floor of the total charge is larger
/// than the sum of the two directional charges, one unit is added to the direction with the larger remainder.
/// </summary>
public static class ProcessTrafficCharge
{
    public const decimal Factor=2.2m;

    /// <summary>Floor of transferred*Factor. <paramref name="transferred"/> of 0 is valid; negative values throw.</summary>
    public static decimal Bytes(long transferred)
        =>transferred<0?throw new ArgumentOutOfRangeException(nameof(transferred)):decimal.Floor(transferred*Factor);

    public static (decimal Upload,decimal Download) Directions(long upload,long download)
    {
        decimal up=Bytes(upload),down=Bytes(download);
        decimal up2=upload*Factor,down2=download*Factor;
        // Upload 3 and download 2 give 6 and 4, but the combined charge is 11. The remainders 0.6
        // and 0.4 send the extra unit to upload, giving (7, 4); ties also go to upload.
        if(decimal.Floor(up2+down2)>up+down)
        {
            if(up2-up>=down2-down)up++;else down++;
        }
        return(up,down);
    }
}
