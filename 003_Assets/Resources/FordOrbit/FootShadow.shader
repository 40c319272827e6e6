// Placeholder for the missing shader (nothing is drawn here).
Shader "FordOrbit/FootShadow" { SubShader { Pass { } } }
