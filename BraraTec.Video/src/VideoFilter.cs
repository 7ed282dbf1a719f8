/*
 * Enumerations that name filter, graphics backend and void-pattern choices.
 */
namespace BraraTec.Video;

public enum VideoFilter { Accurate, Nearest, SharpBilinear, Bicubic, Crt, ArcadeCrt, Xbr, Hqx, Hqx3x, Hqx4x, Mmpx, Fsr }
public enum RendererApi { Cpu, OpenGl, OpenGlEs, Vulkan, Direct3D11 }
public enum VoidPattern { Solid, Checker, Grid, Scanline, FourDO, Bumps, Metal }
