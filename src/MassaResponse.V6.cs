using System;

namespace Resto.Front.Api.MassaScalesPlugin
{
  /// <summary>
  /// Data container for byte response from scale
  /// </summary>
  public class MassaResponse
  {
    public bool IsWeightCompleted { get; }
    public bool IsZeroActive { get; }
    public bool IsNetActive { get; }
    public decimal WeightDiscretness { get; }
    public bool IsNegative { get; }
    /// <summary>
    /// Weight that was sended from scale in kg
    /// </summary>
    public decimal Weight { get; }
        
    public MassaResponse(byte[] bytes)
    {
      if (bytes.Length != 5)
      {
        throw new ArgumentException("Bytes length should equals 5", nameof(bytes));
      }
      // Bits 7, 6 and 5 of the first byte carry the stable, zero and net flags; the remaining bits
      // are not read.
      IsWeightCompleted = (bytes[0] & 0b10000000) != 0;
      IsZeroActive = (bytes[0] & 0b01000000) != 0;
      IsNetActive = (bytes[0] & 0b00100000) != 0;
      WeightDiscretness = bytes[1] == 1 ? 10.0m : 1.0m;

      // Bit 7 of the top weight byte is the sign, so it is cleared before the magnitude is built.
      // This mutates the caller's array.
      if ((bytes[4] & 0b10000000) != 0)
      {
        IsNegative = true;
        bytes[4] = (byte)(bytes[4] & 0b01111111);
      }
      Weight = CalculateWeight(new[] { bytes[2], bytes[3], bytes[4] });
    }
    /// <summary>
    /// Calculate weight from 3 bytes.
    /// </summary>
    /// <param name="weightBytes">
    /// Bytes that were sended from scale. Length should equals 3.
    /// </param>
    /// <returns>
    /// Weight in kg
    /// </returns>
    private decimal CalculateWeight(byte[] weightBytes)
    {
      if (weightBytes.Length != 3)
      {
        throw new ArgumentException("Weight bytes length should equals 3", nameof(weightBytes));
      }
      // Little-endian 24-bit magnitude: 0x10, 0x27, 0x00 gives 10000, which is 10 kg at
      // discretness 1 and 1 kg at discretness 10.
      decimal weight = (((weightBytes[2] << 16) + (weightBytes[1] << 8)) + weightBytes[0]) / WeightDiscretness / 1000.0m;
      return IsNegative ? -weight : weight;
    }
  }
}
