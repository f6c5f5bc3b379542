using RA3Map;

namespace RMGlib.Core.Utility
{
    public static class PerlineNoise
    {
        /// <summary>
        /// Sums octaves of smoothly interpolated lattice noise. The coarsest lattice has a spacing
        /// of 2^detail cells, so a higher detail gives larger height areas; each finer octave halves
        /// spacing and weight. Values lie in [0, 1] and cluster around 0.5. The lattice is drawn
        /// from NativeRandom reset to MapConfig.terrainNoiseSeed, so the same seed gives the same map.
        /// </summary>
        public static float[,] NoiseMap(int width, int height, int detail)
        {
            NativeRandom.reset(MapConfig.terrainNoiseSeed);
            float[,] noise = new float[width, height];
            float amplitude = 1;
            float totalAmplitude = 0;

            for (int spacing = 1 << detail; spacing >= 1; spacing /= 2)
            {
                int latticeWidth = width / spacing + 2;
                int latticeHeight = height / spacing + 2;
                float[,] lattice = new float[latticeWidth, latticeHeight];
                for (int y = 0; y < latticeHeight; y++)
                {
                    for (int x = 0; x < latticeWidth; x++)
                    {
                        lattice[x, y] = (float)NativeRandom.nextDouble();
                    }
                }

                for (int y = 0; y < height; y++)
                {
                    int y0 = y / spacing;
                    float ty = smooth((float)(y % spacing) / spacing);
                    for (int x = 0; x < width; x++)
                    {
                        int x0 = x / spacing;
                        float tx = smooth((float)(x % spacing) / spacing);
                        float bottom = lattice[x0, y0] + (lattice[x0 + 1, y0] - lattice[x0, y0]) * tx;
                        float top = lattice[x0, y0 + 1] + (lattice[x0 + 1, y0 + 1] - lattice[x0, y0 + 1]) * tx;
                        noise[x, y] += amplitude * (bottom + (top - bottom) * ty);
                    }
                }

                totalAmplitude += amplitude;
                amplitude /= 2;
            }

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    noise[x, y] /= totalAmplitude;
                }
            }
            return noise;
        }

        /// <summary>
        /// Ease curve 3t² - 2t³, so the lattice cells join without creases.
        /// </summary>
        private static float smooth(float t)
        {
            return t * t * (3 - 2 * t);
        }
    }
}
