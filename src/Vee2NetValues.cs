public partial class Vee2Net
{
    /// <summary>
    /// Writes a value into the host's native VARIANT. A DateTime goes out as the host's time,
    /// seconds as a double (the inverse of VeeTimeToDotNetTime); anything else is marshalled as it is.
    /// </summary>
    private void HandleReturnValue(object value, System.IntPtr variant)
    {
        if (value is System.DateTime)
        {
            value = ((System.DateTime)value).Ticks / 10000000.0 + 2 * m_secondsPerDay;
        }
        System.Runtime.InteropServices.Marshal.GetNativeVariantForObject(value, variant);
    }
}
