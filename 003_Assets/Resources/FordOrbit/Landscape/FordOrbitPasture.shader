// Placeholder for the missing shader (nothing is drawn here).
Shader "FordOrbit/FordOrbitPasture" { SubShader { Pass { } } }
