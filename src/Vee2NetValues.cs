// SKELETON, replaced by the values issue.
public partial class Vee2Net
{
    private void HandleReturnValue(object value, System.IntPtr variant) { }
}
