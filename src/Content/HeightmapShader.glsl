// The editor's effect as GLSL, compiled by stubs/EffectCompiler into HeightmapShader.xnb.
// "#pragma technique NAME VERTEX PIXEL" declares a technique of one pass; "#pragma vertex NAME"
// and "#pragma pixel NAME" start a shader. Each uniform of type mat4, vec3, float or bool is an
// effect parameter of that name; an attribute is bound by its name, usage and index (Position0).

#pragma technique ColoredNoShading ColoredNoShadingVS ColorPS
#pragma technique Colored ColoredVS ColorPS

#pragma vertex ColoredNoShadingVS
uniform mat4 World;
uniform mat4 View;
uniform mat4 Projection;
uniform vec4 posFixup;
attribute vec4 Position0;
attribute vec4 Color0;
varying vec4 vColor;

void main()
{
    gl_Position = Position0 * World * View * Projection;
    vColor = Color0;

    // MonoGame's OpenGL fix-up: flip Y for render targets and map depth to -1..1.
    gl_Position.y = gl_Position.y * posFixup.y;
    gl_Position.xy += posFixup.zw * gl_Position.ww;
    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}

#pragma vertex ColoredVS
uniform mat4 World;
uniform mat4 View;
uniform mat4 Projection;
uniform vec3 LightDirection;
uniform float Ambient;
uniform bool EnableLighting;
uniform vec4 posFixup;
attribute vec4 Position0;
attribute vec4 Color0;
attribute vec3 Normal0;
varying vec4 vColor;

void main()
{
    gl_Position = Position0 * World * View * Projection;

    // Ambient plus the diffuse term of the light falling along LightDirection.
    float light = 1.0;
    if (EnableLighting)
    {
        vec3 normal = normalize((vec4(Normal0, 0.0) * World).xyz);
        light = Ambient + clamp(dot(normal, -LightDirection), 0.0, 1.0);
    }
    vColor = vec4(Color0.rgb * light, Color0.a);

    gl_Position.y = gl_Position.y * posFixup.y;
    gl_Position.xy += posFixup.zw * gl_Position.ww;
    gl_Position.z = gl_Position.z * 2.0 - gl_Position.w;
}

#pragma pixel ColorPS
varying vec4 vColor;

void main()
{
    gl_FragColor = vColor;
}
