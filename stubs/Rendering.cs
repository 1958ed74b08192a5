// Stand-in for the engine's sprite rendering components (Renderer, SpriteRenderer, SpriteMask): they keep their settings, nothing is drawn.
namespace UnityEngine
{
    public enum SpriteMaskInteraction
    {
        None,
        VisibleInsideMask,
        VisibleOutsideMask,
    }

    public class Renderer : Component
    {
        private static Material s_spritesDefault;

        private Material _sharedMaterial = s_spritesDefault ??= new Material { name = "Sprites-Default" };
        private Material _ownMaterial;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => _sharedMaterial;
            set => _sharedMaterial = value;
        }

        /// <summary>The renderer's own material: on first use, a copy of the shared one named "&lt;name&gt; (Instance)".</summary>
        public Material material
        {
            get
            {
                if (_sharedMaterial != null && (_ownMaterial == null || _sharedMaterial != _ownMaterial))
                {
                    _ownMaterial = new Material(_sharedMaterial) { name = _sharedMaterial.name + " (Instance)" };
                    _sharedMaterial = _ownMaterial;
                }
                return _sharedMaterial;
            }
            set => _sharedMaterial = value;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
    }
}
