# Builds Mink with the stand-ins in stubs/, starts it, and runs its tests.
GTK = -pkg:gtk-sharp-2.0
STUBS = build/gnome-sharp.dll build/gconf-sharp.dll
INKLEVEL_PRINTERS ?= $(CURDIR)/stubs/printers
export INKLEVEL_PRINTERS

all: build/mink.exe build/libinklevel.so

build/gnome-sharp.dll: stubs/gnome-sharp.cs
	mkdir -p build
	mcs -target:library $(GTK) -r:System.Xml -out:$@ $<

build/gconf-sharp.dll: stubs/gconf-sharp.cs
	mkdir -p build
	mcs -target:library -out:$@ $<

build/libinklevel.so: stubs/inklevel.c
	mkdir -p build
	gcc -shared -fPIC -Wall -o $@ $<

build/mink.exe: src/mink/src/*.cs $(STUBS)
	mcs $(GTK) $(STUBS:%=-r:%) -out:$@ src/mink/src/*.cs

build/tests.exe: tests/tests.cs build/mink.exe
	mcs $(GTK) $(STUBS:%=-r:%) -r:build/mink.exe -out:$@ $<

run: all
	mono build/mink.exe

check: all build/tests.exe
	HOME=$$(mktemp -d) xvfb-run -a dbus-run-session mono build/tests.exe

.PHONY: all run check
