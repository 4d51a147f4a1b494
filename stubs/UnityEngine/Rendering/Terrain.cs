// Engine stand-in: a terrain; its height map is flat at height 0 unless the code gives one.
namespace UnityEngine
{
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; } = new TerrainData();

        // Height of the terrain surface below a world position, relative to the terrain's own position.
        public float SampleHeight(Vector3 worldPosition) => 0f;
    }

    public sealed class TerrainData : Object
    {
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
    }
}
