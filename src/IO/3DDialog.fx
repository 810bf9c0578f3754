// Preview effect of the 3D file dialogs, as HLSL source: D3DX compiles it when the renderers load
// it, beside IO.exe, as 3DDialog.fxo.

float4x4 mW;        // world
float4x4 mWV;       // world * view
float4x4 mWVP;      // world * view * projection
float4 vScale;      // model scale; a negative Y draws the reflection
float4 cBase;       // base colour and alpha
float4 pMapping;    // x: base texture bound, y: normal map bound, z: 1 = mesh UV, 0 = UV from XY
float4 pReflect;    // ambient, diffuse, specular, power
float4 pGradient;   // alpha fade: start and length along vGradient, alpha at start and at end
float4 vGradient;   // fade direction in model space
float4 vLightWS;    // light position in world space
texture g_baseTexture;
texture g_nmhTexture;

sampler BaseSampler = sampler_state
{
    Texture = <g_baseTexture>;
    MinFilter = Linear;
    MagFilter = Linear;
    MipFilter = Linear;
};

sampler NormalSampler = sampler_state
{
    Texture = <g_nmhTexture>;
    MinFilter = Linear;
    MagFilter = Linear;
    MipFilter = Linear;
};

struct VS_INPUT
{
    float4 pos : POSITION;
    float3 normal : NORMAL;
    float2 uv : TEXCOORD0;
    float3 tangent : TANGENT;
    float3 binormal : BINORMAL;
};

struct VS_OUTPUT
{
    float4 pos : POSITION;
    float2 uv : TEXCOORD0;
    float3 normal : TEXCOORD1;
    float3 tangent : TEXCOORD2;
    float3 binormal : TEXCOORD3;
    float3 light : TEXCOORD4;
    float fade : TEXCOORD5;
};

VS_OUTPUT VS(VS_INPUT i)
{
    VS_OUTPUT o;
    float4 p = float4(i.pos.xyz * vScale.xyz, 1);
    o.pos = mul(p, mWVP);
    o.uv = lerp(i.pos.xy * float2(0.5, -0.5) + 0.5, i.uv, pMapping.z);
    o.normal = normalize(mul(i.normal / vScale.xyz, (float3x3)mW));
    o.tangent = normalize(mul(i.tangent * vScale.xyz, (float3x3)mW));
    o.binormal = normalize(mul(i.binormal * vScale.xyz, (float3x3)mW));
    o.light = vLightWS.xyz - mul(p, mW).xyz;
    o.fade = saturate((dot(p.xyz, vGradient.xyz) - pGradient.x) / pGradient.y);
    return o;
}

float4 Shade(VS_OUTPUT i, float3 n)
{
    float3 l = normalize(i.light);
    float3 h = normalize(l + float3(0, 0, -1));
    float4 base = cBase * lerp(float4(1, 1, 1, 1), tex2D(BaseSampler, i.uv), pMapping.x);
    float3 c = base.rgb * (pReflect.x + pReflect.y * saturate(dot(n, l)))
             + pReflect.z * pow(saturate(dot(n, h)), pReflect.w);
    return float4(c, base.a * lerp(pGradient.z, pGradient.w, i.fade));
}

float4 PS_Texture(VS_OUTPUT i) : COLOR
{
    return Shade(i, normalize(i.normal));
}

float4 PS_NormalMap(VS_OUTPUT i) : COLOR
{
    float3 t = lerp(float3(0, 0, 1), tex2D(NormalSampler, i.uv).xyz * 2 - 1, pMapping.y);
    return Shade(i, normalize(t.x * i.tangent + t.y * i.binormal + t.z * i.normal));
}

// The pretransformed coloured background: fixed function.
technique FixedColor
{
    pass P0
    {
        VertexShader = NULL;
        PixelShader = NULL;
    }
}

technique GeneralTextureMapping
{
    pass P0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS_Texture();
    }
}

technique GradientNormalMapping
{
    pass P0
    {
        VertexShader = compile vs_2_0 VS();
        PixelShader = compile ps_2_0 PS_NormalMap();
    }
}
