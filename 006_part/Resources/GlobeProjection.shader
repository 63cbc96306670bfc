// Placeholder: the globe projection shader is art that is not in the tree; the engine stand-in loads this as a blank shader.
