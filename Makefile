# NDI Signal Stabilizer: build with the dotnet SDK, run and test under Mono with the stand-ins of stubs/.
CONFIG ?= Release
APP = src/bin/$(CONFIG)/net48/NDI-Signal-Stabilizer.exe
TESTS = tests/bin/$(CONFIG)/net48/NDI-Signal-Stabilizer.Tests.dll
STUBS = stubs/bin/Processing.NDI.Lib.x64.dll stubs/bin/ndi-tool stubs/bin/libkernel32.so
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
CFLAGS = -O2 -Wall

all: $(STUBS)
	dotnet build src -c $(CONFIG)

deps:
	@missing=""; for p in mono-complete xvfb xauth libgdiplus; do dpkg -s $$p >/dev/null 2>&1 || missing="$$missing $$p"; done; \
	if [ -n "$$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y $$missing; fi

stubs/bin/Processing.NDI.Lib.x64.dll: stubs/ndi/ndi.c stubs/ndi/ndi.h
	mkdir -p stubs/bin
	gcc $(CFLAGS) -shared -fPIC -fvisibility=hidden -Wl,-soname,Processing.NDI.Lib.x64.dll -o $@ $< -lpthread

stubs/bin/ndi-tool: stubs/ndi/ndi-tool.c stubs/ndi/ndi.h stubs/bin/Processing.NDI.Lib.x64.dll
	gcc $(CFLAGS) -o $@ $< stubs/bin/Processing.NDI.Lib.x64.dll -Wl,-rpath,'$$ORIGIN' -lm

stubs/bin/libkernel32.so: stubs/kernel32/kernel32.c
	mkdir -p stubs/bin
	gcc $(CFLAGS) -shared -fPIC -o $@ $<

test: all
	dotnet build tests -c $(CONFIG)
	home=$$(mktemp -d); ndi=$$(mktemp -d); \
	XDG_DATA_HOME=$$home HOME=$$home NDI_STUB_DIR=$$ndi NDI_RUNTIME_DIR_V6=$(CURDIR)/stubs/bin LD_LIBRARY_PATH=$(CURDIR)/stubs/bin \
	xvfb-run -a mono $(XUNIT) $(TESTS); rc=$$?; rm -rf $$home $$ndi; exit $$rc

run: all
	NDI_RUNTIME_DIR_V6=$(CURDIR)/stubs/bin LD_LIBRARY_PATH=$(CURDIR)/stubs/bin mono $(APP)

.PHONY: all deps test run
