namespace Firmware_Updater
{
    /// <summary>
    /// Anchor of the image resources (Resource.resx), read with new ResourceManager(typeof(Resource)).
    /// </summary>
    internal class Resource
    {
    }
}
