/*
 * Packs the culled visible lights into a fixed array of 1024 GPU light records and uploads it. The
 * array is sorted so directional lights come first, then point and spot lights by how near their
 * range reaches toward the camera, then empty slots. Setup fills and uploads the lights, the light
 * counts and the tile-size vector. Compute then records two kernels from one compute shader, which
 * write a per-screen-tile buffer and a depth-bin buffer, and exposes both as globals. Setup and
 * Compute record into the same CommandBuffer, and Dispose frees all three GPU buffers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Renderer
{
    public class ComputeTiles : IDisposable
    {
        private const int MAX_ENTITIES_ON_SCREEN = 1024;
        /// <summary>
        /// Thirty-two 32-bit words give each tile 1024 bits, the same as the 1024 light slots.
        /// </summary>
        private const int NUM_WORDS_PER_TILE = 32;
        /// <summary>
        /// The screen is split into a fixed 192 by 108 grid whatever its resolution; Setup passes
        /// the pixel size of one tile, e.g. 10 by 10 at 1920 by 1080.
        /// </summary>
        private const int TILE_COUNT_X = 192;
        private const int TILE_COUNT_Y = 108;
        /// <summary>
        /// Also the length of the CPU light array and of the GPU light buffer, so at most 1024
        /// lights are uploaded per frame.
        /// </summary>
        private const int Z_BIN_COUNT = 1024;
        private const int Z_BIN_DATA_COUNT = 1;

        #region Lights
        /// <summary>
        /// GPU light record, uploaded as raw 64-byte structured elements, so field order and sizes
        /// must match the layout the shader reads.
        /// </summary>
        public struct LightData
        {
            public Vector3 position;
            public float range;
            public Vector3 color;
            /// <summary>
            /// The low 4 bits hold the entity type (1 to 4, or 15 for an empty slot) and the upper
            /// 28 bits hold the lumen value.
            /// </summary>
            public UInt32 typeAndLumen;
            public uint LightType
            {
                //extract
                get
                {
                    return (typeAndLumen & 15);
                }
                //insert
                set
                {
                    // Clears only the type bits so the lumen part survives; a value above 15 is
                    // cut to its low 4 bits.
                    typeAndLumen &= 0xFFFFFFF0;
                    typeAndLumen |= (value & 15);
                }
            }
            public uint Lumen
            {
                //extract
                get
                {
                    return (typeAndLumen & 0xFFFFFFF0) >> 4;
                }
                //insert
                set
                {
                    // Keeps the type bits and shifts lumen up by 4, so a lumen above 2^28 - 1
                    // loses its top bits.
                    typeAndLumen &= 15;
                    typeAndLumen |= ((value << 4) & 0xFFFFFFF0);
                }
            }
            public void SetTypeAndLumen(uint lightType, uint lumen)
            {
                // Example: type 2 with lumen 800 packs to (800 << 4) | 2 = 12802, and Lumen reads
                // back (12802 & 0xFFFFFFF0) >> 4 = 800.
                typeAndLumen = ((lightType & 15) | ((lumen << 4) & 0xFFFFFFF0));
            }
            public Vector3 direction;
            public Vector2 spotAngles;
            public Vector3 shadowStrengthAtlasNormal;
            public static int Stride { get => sizeof(float) * 16; } //3*4 + 1*4 + 3*4 + 4 + 3*4 + 2*4 + 3*4 =64
        }
        private const int ENTITY_POINTLIGHT = 1;
        private const int ENTITY_SPOTLIGHT = 2;
        private const uint ENTITY_DIRECTIONALLIGHT = 3;
        //not real entity type, but to differentiate it for sorting etc in gpu
        private const uint ENTITY_DIRECTIONALLIGHT_SHADOW = 4;
        /// <summary>
        /// Marks an unused slot; writing it straight into typeAndLumen also zeroes the lumen bits.
        /// </summary>
        private const uint ENTITY_NULL = 15;

        /// <summary>
        /// Reused every frame and always Z_BIN_COUNT long, so it can be uploaded whole into
        /// cBuffer_lights.
        /// </summary>
        LightData[] lights;

        /// <summary>
        /// Sort key: empty slots get float.MaxValue and go last, directional lights get
        /// float.MinValue and go first, and point and spot lights sort by the negated view-space z
        /// of the near edge of their range.
        /// </summary>
        private class LightDistanceToCameraComparer : IComparer<LightData>
        {
            private Vector3 cameraPositionViewSpace;
            private Vector3 cameraPositionWorldSpace;
            Camera camera;
            public LightDistanceToCameraComparer()
            {
            }
            /// <summary>
            /// Must be called before sorting, because Compare reads this camera's
            /// worldToCameraMatrix.
            /// </summary>
            public void Setup(Camera camera)
            {
                this.camera = camera;
                cameraPositionViewSpace = new Vector3(0,0,0);
                cameraPositionWorldSpace = this.camera.transform.position;
            }
            public int Compare(LightData x, LightData y)
            {
                float distanceX = 0;
                float distanceY = 0;
                uint typeOfX = x.LightType;
                uint typeOfY = y.LightType;

                if (typeOfX == ENTITY_NULL)
                {
                    distanceX = float.MaxValue;
                } 
                else if (typeOfX == ENTITY_DIRECTIONALLIGHT || typeOfX == ENTITY_DIRECTIONALLIGHT_SHADOW)
                {
                    distanceX = float.MinValue; ;
                }
                else {
                    // Unity view space looks down -z, so z + range is the edge of the range
                    // nearest the camera, and its negation is a distance. A light at view z -10
                    // with range 3 gives 7; one whose range reaches behind the camera gives a
                    // negative key and sorts earlier.
                    float closestOnLightToCamera = (this.camera.worldToCameraMatrix * new Vector4(x.position.x, x.position.y, x.position.z, 1)).z + x.range;
                    distanceX = -closestOnLightToCamera;
                }


                if (typeOfY == ENTITY_NULL)
                {
                    distanceY = float.MaxValue;
                }
                else if (typeOfY == ENTITY_DIRECTIONALLIGHT || typeOfY == ENTITY_DIRECTIONALLIGHT_SHADOW)
                {
                    distanceY = float.MinValue; ;    
                }
                else
                {
                    float closestOnLightToCamera = (this.camera.worldToCameraMatrix * new Vector4(y.position.x, y.position.y, y.position.z, 1)).z + y.range;
                    distanceY = -closestOnLightToCamera;
                }
                // Two directional lights or two empty slots compare equal, and Array.Sort is
                // unstable, so their order among themselves is not kept.
                return distanceX.CompareTo(distanceY);
            }
        }

        #endregion Lights

        #region Compute Shader
        //Shader
        private ComputeShader computeTilesCS;

        //Bins
        private int computeTilesID;
        /// <summary>
        /// 192 * 108 * 32 = 663,552 uints, 32 per tile.
        /// </summary>
        private ComputeBuffer cBuffer_tiles;
        private int cBuffer_tilesID;

        //Clustered depth bins
        private int computeZBinsID;
        /// <summary>
        /// 1024 bins with one uint each.
        /// </summary>
        private ComputeBuffer cBuffer_zBins;
        private int cBuffer_zBinsID;

        //Lights
        ComputeBuffer cBuffer_lights;
        private int cBuffer_lightsID = Shader.PropertyToID("_VisibleLights");
        private int totalVisibleLightCountID = Shader.PropertyToID("_VisibleLightCount");
        private int indexOfLastDirectionalLightID = Shader.PropertyToID("_LastDirectionalLightIndex");
        /// <summary>
        /// One comparer reused across frames; SetupLightData resets its camera before each sort.
        /// </summary>
        LightDistanceToCameraComparer lightSorter = new LightDistanceToCameraComparer();
        #endregion Compute Shader

        //Aux
        private int tileSizeID = Shader.PropertyToID("_TileSize");
        
        public ComputeTiles()
        {
            // Both kernels come from this one shader asset, loaded from a Resources folder.
            computeTilesCS = Resources.Load<ComputeShader>("Shaders/Compute/Tiles");

            computeTilesID = computeTilesCS.FindKernel("ComputeTiles");
            cBuffer_tiles = new ComputeBuffer(TILE_COUNT_X * TILE_COUNT_Y * NUM_WORDS_PER_TILE,
                                              sizeof(UInt32),
                                              ComputeBufferType.Structured);
            cBuffer_tilesID = Shader.PropertyToID("_Tiles");
            
            computeZBinsID = computeTilesCS.FindKernel("ComputeZBins");
            cBuffer_zBins = new ComputeBuffer(Z_BIN_COUNT * Z_BIN_DATA_COUNT, sizeof(UInt32), ComputeBufferType.Structured);
            cBuffer_zBinsID = Shader.PropertyToID("_ZBins");

            // Sized to Z_BIN_COUNT elements to match the lights array that Setup uploads whole
            // with SetData.
            cBuffer_lights = new ComputeBuffer(Z_BIN_COUNT, LightData.Stride, ComputeBufferType.Structured);
            
        }

        /// <summary>
        /// Rebuilds and uploads the light array, then records globals: the light buffer, the count
        /// of filled slots, the index of the last directional light (-1 if none) and the tile size.
        /// </summary>
        public void Setup(ref CullingResults cullingResults, Camera camera, CommandBuffer commandBuffer)
        {
            // Allocated on first use, with every slot starting as an empty entity.
            if (lights==null || lights.Length!= Z_BIN_COUNT)
            {
                lights = new LightData[Z_BIN_COUNT];
                for (int i = 0; i< Z_BIN_COUNT;i++)
                {
                    lights[i] = new LightData() { color = new Vector4(), position = new Vector3(), range = 0, typeAndLumen = ENTITY_NULL, direction = new Vector3(), spotAngles = new Vector2()};
                }
            }
            var visibleLights = cullingResults.visibleLights;
            int totalLightCount = 0;
            int indexOfLastDirectionalLight = -1;
            SetupLightData(visibleLights, ref lights, ref totalLightCount, ref indexOfLastDirectionalLight, camera);
            // Uploads all 1024 slots, including the empty ones sorted to the end.
            cBuffer_lights.SetData(lights);

            commandBuffer.SetGlobalBuffer(cBuffer_lightsID, cBuffer_lights);
            commandBuffer.SetGlobalInt(totalVisibleLightCountID, totalLightCount);
            commandBuffer.SetGlobalInt(indexOfLastDirectionalLightID, indexOfLastDirectionalLight);
            // x and y are the tile size as a fraction of the screen (1/192 and 1/108); z and w are
            // its size in pixels from the current Screen size, e.g. 1920 / 192 = 10.
            commandBuffer.SetGlobalVector(tileSizeID, new Vector4(1f / TILE_COUNT_X, 
                                                                  1f / TILE_COUNT_Y, 
                                                                  Screen.width/ (float)TILE_COUNT_X,
                                                                  Screen.height / (float)TILE_COUNT_Y));
        }

        /// <summary>
        /// Records the two kernel dispatches, then exposes their output buffers as globals for
        /// passes recorded later in the same command buffer.
        /// </summary>
        public void Compute(CommandBuffer commandBuffer)
        {
            Dispatch(commandBuffer);

            commandBuffer.SetGlobalBuffer(cBuffer_tilesID, cBuffer_tiles);
            commandBuffer.SetGlobalBuffer(cBuffer_zBinsID, cBuffer_zBins);
        }


        /// <summary>
        /// Each buffer is nulled after release, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (cBuffer_tiles != null) { cBuffer_tiles.Release(); cBuffer_tiles.Dispose(); cBuffer_tiles = null; }
            if (cBuffer_zBins != null) { cBuffer_zBins.Release(); cBuffer_zBins.Dispose(); cBuffer_zBins = null; }
            if (cBuffer_lights != null) { cBuffer_lights.Release(); cBuffer_lights.Dispose(); cBuffer_lights=null; }
            computeTilesCS = null;
        }

        /// <summary>
        /// Fills commonOutput from the visible lights in input order and sorts the whole array.
        /// Returns the number of filled slots and the index of the last directional light; after
        /// sorting, directional lights occupy indices 0 up to that index.
        /// </summary>
        private void SetupLightData(NativeArray<VisibleLight> visibleLights, ref LightData[] commonOutput,
                                    ref int outTotalLightCount, ref int outIndexOfLastDirectionalLight,
                                    Camera camera)
        {
            //types:
            //1 pointlight
            //2 spotlight
            //3 directional light entity, position now holds length
            //4 directional light shadow caster, position now holds length
            //15 null
            for (int i = 0; i < Z_BIN_COUNT; i++)
            {
                // Every slot is reset to empty, so lights left from the previous frame sort to the
                // end and are not counted.
                commonOutput[i].typeAndLumen = ENTITY_NULL;
            }

            int totalLightCount = visibleLights.Length;
            int currentIndexForOutput = 0;
            int currentIndexForOutputShadowCasters = 0;
            int currentIndexForOutputNonShadowCasters = 0;
            int currentIndexForOutputDirectionalCasters = 0;
            if (totalLightCount > 0)
            {

                for (int i = 0; i < totalLightCount; i++)
                {
 
                    // Reads at most 1024 visible lights, so the output index can never pass the
                    // end of the array.
                    if (i>= Z_BIN_COUNT)
                    {
                        break;
                    }
                    var currentLight = visibleLights[i];
                    var type = currentLight.lightType;
                    // Looked up for every light, directional ones included, though only the point
                    // and spot branches read it.
                    var customLightComponent = visibleLights[i].light.GetComponent<CustomLight>();
                    //native unity pointlight do not contain shadow info, so we have to go though its custom counterpart
                    if (type != LightType.Directional)
                    {
                        // A non-directional light without a CustomLight is skipped entirely and
                        // takes no slot.
                        if (customLightComponent == null)
                        {
                            continue;
                        }
                        // The CustomLight's type overrides Unity's; any other custom type keeps
                        // Unity's type.
                        switch (customLightComponent.lightType)
                        {
                            case CustomLight.LightType.Point:
                                type = LightType.Point;
                                break;
                            case CustomLight.LightType.Spot:
                                type = LightType.Spot;
                                break;
                            default:
                                break;
                        }
                    }

                    // Light types other than spot, directional and point fall to default and take
                    // no slot.
                    switch (type)
                    {
                        case LightType.Spot:
                            // Column 3 of localToWorldMatrix is the world position, and column 2
                            // is the forward axis.
                            commonOutput[currentIndexForOutput].position = currentLight.localToWorldMatrix.GetColumn(3);
                            commonOutput[currentIndexForOutput].range = customLightComponent.range;
                            var aux = customLightComponent.color;
                            commonOutput[currentIndexForOutput].color.x = aux.r;
                            commonOutput[currentIndexForOutput].color.y = aux.g;
                            commonOutput[currentIndexForOutput].color.z = aux.b;
                            commonOutput[currentIndexForOutput].LightType = ENTITY_SPOTLIGHT;
                            commonOutput[currentIndexForOutput].Lumen = customLightComponent.lumen;
                            commonOutput[currentIndexForOutput].direction = currentLight.localToWorldMatrix.GetColumn(2); //forward
                            // Angles in degrees become fractions of 180, e.g. 90 becomes 0.5.
                            commonOutput[currentIndexForOutput].spotAngles.x = customLightComponent.innerSpotAngle / 180f;
                            commonOutput[currentIndexForOutput].spotAngles.y = customLightComponent.outerSpotAngle / 180f;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.x = 0;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.y = 0;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.z = 0;
                            currentIndexForOutputNonShadowCasters += 1; 
                            currentIndexForOutput += 1;
                            break;
                        case LightType.Directional:
                            // Directional lights take Unity's finalColor rather than a CustomLight
                            // colour, along with a zero position and range -1.
                            commonOutput[currentIndexForOutput].color = new Vector3(currentLight.finalColor.r,
                                                                                    currentLight.finalColor.g,
                                                                                    currentLight.finalColor.b);
                            commonOutput[currentIndexForOutput].position.x = 0;
                            commonOutput[currentIndexForOutput].position.y = 0;
                            commonOutput[currentIndexForOutput].position.z = 0;
                            commonOutput[currentIndexForOutput].range = -1;
                            commonOutput[currentIndexForOutput].direction = currentLight.localToWorldMatrix.GetColumn(2); //forward
                            var shaderLightIndex = 0;
                            if (shaderLightIndex < 0)
                            {
                                commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.x = 0;
                                commonOutput[currentIndexForOutput].typeAndLumen = ENTITY_DIRECTIONALLIGHT;
                            }
                            else
                            {
                                // Shadow strength is clamped to 0..1, e.g. 1.4 becomes 1. y then
                                // holds shaderLightIndex and z holds the light's normal bias.
                                commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.x = Mathf.Clamp01(currentLight.light.shadowStrength);
                                commonOutput[currentIndexForOutput].typeAndLumen = ENTITY_DIRECTIONALLIGHT_SHADOW;
                            }
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.y = shaderLightIndex;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.z = currentLight.light.shadowNormalBias;
                            currentIndexForOutput += 1;
                            currentIndexForOutputDirectionalCasters += 1;
                            break;
                        case LightType.Point:
                            commonOutput[currentIndexForOutput].position = currentLight.localToWorldMatrix.GetColumn(3);
                            commonOutput[currentIndexForOutput].range = customLightComponent.range;
                            var aux2 = customLightComponent.color;
                            commonOutput[currentIndexForOutput].color.x = aux2.r;
                            commonOutput[currentIndexForOutput].color.y = aux2.g;
                            commonOutput[currentIndexForOutput].color.z = aux2.b;
                            commonOutput[currentIndexForOutput].LightType = ENTITY_POINTLIGHT;
                            commonOutput[currentIndexForOutput].Lumen = customLightComponent.lumen;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.x = 0;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.y = 0;
                            commonOutput[currentIndexForOutput].shadowStrengthAtlasNormal.z = 0;
                            currentIndexForOutputNonShadowCasters += 1;
                            currentIndexForOutput += 1;
                            break;
                        default:
                            break;
                    }
                }
            }
            // Count of slots written; it can be smaller than visibleLights.Length when lights are
            // skipped.
            outTotalLightCount = currentIndexForOutput;
            lightSorter.Setup(camera);
            // Sorts all 1024 slots: directional lights first, then point and spot lights nearest
            // first, then empty slots.
            Array.Sort(commonOutput, lightSorter);
            // Holds because directional lights sort first. With 2 directional lights they sit at 0
            // and 1 and this is 1; with none it is -1.
            outIndexOfLastDirectionalLight = currentIndexForOutputDirectionalCasters - 1;

        }

        /// <summary>
        /// Each kernel needs its own buffer binding. ComputeTiles runs one thread group per tile
        /// (192 by 108) and ComputeZBins one per bin (1024); the lights reach them only through the
        /// globals that Setup records.
        /// </summary>
        private void Dispatch(CommandBuffer cBuffer)
        {

            cBuffer.SetComputeBufferParam(computeTilesCS, computeTilesID, cBuffer_tilesID, cBuffer_tiles);
            
            cBuffer.DispatchCompute(computeTilesCS, computeTilesID, TILE_COUNT_X, TILE_COUNT_Y, 1);

            cBuffer.SetComputeBufferParam(computeTilesCS, computeZBinsID, cBuffer_zBinsID, cBuffer_zBins);
            cBuffer.DispatchCompute(computeTilesCS, computeZBinsID, Z_BIN_COUNT, 1, 1);
        }
    }
}
