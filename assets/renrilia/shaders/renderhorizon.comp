// Horizon culling: each chunk in the camera's view gets its sprite draw commands.
#version 460 core
#include vsrchunks.glsl // record and command layouts
#include vsrchunkculling.glsl // the pass, VSR_HORIZON profile
