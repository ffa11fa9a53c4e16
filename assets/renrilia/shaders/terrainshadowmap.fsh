// Terrain shadow map: depth only, each point keeps the depth of its cell's centre.
#version 460 core

void main() {
}
