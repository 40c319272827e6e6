// Placeholder for the missing shader (nothing is drawn here).
Shader "Ford/Patrol Sight" { SubShader { Pass { } } }
