// Stand-in for Unity's render pipeline volumes (UnityEngine.Rendering and its HighDefinition
// components): data only, as nothing is rendered here.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public VolumeParameter(T value = default) => this.value = value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            // The overrides argument is ignored, and a second component of the same type is
            // accepted. Unity's VolumeProfile.Add sets every parameter's override state to that
            // argument and throws if the type is already present.
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent =>
            (component = components.OfType<T>().FirstOrDefault()) != null;
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public VolumeProfile profile;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FogColorMode { ConstantColor, SkyColor }

    public enum ExposureMode { Fixed, Automatic, UsePhysicalCamera }

    public sealed class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new();
        public VolumeParameter<FogColorMode> colorMode = new();
        public VolumeParameter<Color> color = new(Color.white);
        public VolumeParameter<Color> albedo = new(Color.white);
        public VolumeParameter<float> meanFreePath = new(400f);
        public VolumeParameter<bool> enableVolumetricFog = new();
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter = new(Color.white);
        public VolumeParameter<float> saturation = new();
    }

    public sealed class VisualEnvironment : VolumeComponent
    {
        public VolumeParameter<int> skyType = new();
    }

    public sealed class IndirectLightingController : VolumeComponent
    {
        public VolumeParameter<float> indirectDiffuseLightingMultiplier = new(1f);
        public VolumeParameter<float> reflectionLightingMultiplier = new(1f);
    }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new();
        public VolumeParameter<float> fixedExposure = new();
    }
}
