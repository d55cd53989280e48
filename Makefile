# make test: builds the stand-ins, the library and its tests, and runs the tests under Mono.
# make run:  builds everything and starts the example host (examples/PosHost) on standard input.
# Mono finds the stand-ins in stubs/ through LD_LIBRARY_PATH; Windows Forms gets Xvfb when no
# display is set.
XRUN := $(if $(DISPLAY),,xvfb-run -a)
export LD_LIBRARY_PATH := $(CURDIR)/stubs$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
export MONO_IOMAP := all

all: build

stubs:
	@$(MAKE) -s --no-print-directory -C stubs

build: stubs
	@dotnet build -nologo -v q examples/PosHost > /dev/null || dotnet build -nologo examples/PosHost >&2

test: stubs
	$(XRUN) dotnet test tests/MemoryCard.Tests

run: build
	@$(XRUN) mono examples/PosHost/bin/Debug/net48/PosHost.exe

.PHONY: all stubs build test run
