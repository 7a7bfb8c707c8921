# Stand-in for the bridge's import check, laid out by stubs/layout: prints the interpreter's version
# and whether UTF-8 mode is on.
import sys

print("Python %s / utf8_mode=%d" % (sys.version.split()[0], sys.flags.utf8_mode))
