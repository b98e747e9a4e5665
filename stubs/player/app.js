// Stand-in for the ValnoRex web player's script: tells the screensaver's health timer that the renderer runs.
window.trefRendererHealthy = true;
