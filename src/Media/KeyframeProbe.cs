namespace GuitarVideoBuilder2.Media;
// SKELETON
public static class KeyframeProbe
{
    public static Task<IReadOnlyList<double>> GetFirstKeyframeTimesAsync(string path, int count) => throw new NotImplementedException();
    public static Task<TimeSpan> FindKeyframeBeforeAsync(string path, TimeSpan position) => throw new NotImplementedException();
    public static Task<TimeSpan> FindKeyframeAfterAsync(string path, TimeSpan position) => throw new NotImplementedException();
}
