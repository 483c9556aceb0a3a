/*
 * Builds a new Browzwear Material of type Fabric; nothing from the U3M input is copied.
 */
using BrowzwearMaterial;
using U3M.Material;

namespace DraraRa.Service.Model._3DFormats
{
    public static class Extensions
    {
        public static Material ToBrowzwear(this U3MMaterial u3m)
        {
            return new Material()
            {
                Type = TypeEnum.Fabric
            };
        }
    }
}
