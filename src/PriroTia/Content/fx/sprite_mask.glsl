// sprite_mask: pixel shader for SpriteBatch (OpenGL / DesktopGL). Output = sprite x tint x mask alpha.
// Sampler ps_s0 is the effect parameter TextureSampler (SpriteBatch binds the drawn sprite there),
// ps_s1 is MaskSampler; both are read at the same uv. The varyings are those of SpriteBatch's own
// vertex shader. Placeholders.cs wraps this text into Content/fx/sprite_mask.xnb at build time.
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform sampler2D ps_s0;
uniform sampler2D ps_s1;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	vec4 c = texture2D(ps_s0, vTexCoord0.xy);
	float m = texture2D(ps_s1, vTexCoord0.xy).a;
	gl_FragColor = c * vFrontColor * m;
}
