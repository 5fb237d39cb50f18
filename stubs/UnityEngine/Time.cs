// Stand-in for UnityEngine.Time: the clock moves only when the host's frame loop advances it.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        /// <summary>Not Unity's: the stand-in's frame loop moves the clock one frame on, after the
        /// frame that ends has carried out its due Object.Destroy calls.</summary>
        public static void Advance(float seconds)
        {
            Object.EndOfFrame();
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }
}
