/// <summary>
/// Passes a request to cancel polyline generation on to CloudModuleWrapper.
/// </summary>
internal class ExtCommand
{
    internal static unsafe void CancelPolylineGenerationNative(ImageXSecGenerator* generator)
    {
        PICloudModule.CloudModuleWrapper.CancelPolylineGeneration();
    }
}
