// Stand-in for the game's shader nightsky.vsh: the star sphere around the camera.
#version 330 core
layout(location = 0) in vec3 vertexPositionIn;

uniform mat4 projectionMatrix;
uniform mat4 modelViewMatrix;

out vec3 skyDir;

void main(void)
{
    skyDir = vertexPositionIn;
    // Rotation only, so the sky stays centred on the camera
    gl_Position = projectionMatrix * vec4(mat3(modelViewMatrix) * vertexPositionIn, 1.0);
}
