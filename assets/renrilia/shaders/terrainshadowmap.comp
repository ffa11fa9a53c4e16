// Terrain shadow culling: each chunk's casters go to the commands of the cascades it can shadow.
#version 460 core
#include vsrchunks.glsl // record and command layouts
#include vsrchunkculling.glsl // the pass, VSR_TERRAINSHADOWS profile
