# Stand-in for the bundled Python's sitecustomize.py, laid out by stubs/layout into runtime/python/Lib.
