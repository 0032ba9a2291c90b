// Engine stand-in: textures, sprites, materials, shaders, meshes, cameras and rendering.
namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class RenderTexture : Texture { }
    public class Sprite : Object { }
    public class Material : Object { }
    public class Shader : Object { }
    public class Mesh : Object { }
}
