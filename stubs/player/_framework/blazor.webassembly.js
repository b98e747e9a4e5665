// Stand-in placeholder for the Blazor WebAssembly loader of the ValnoRex web player; a renderer without this file counts as incomplete.
