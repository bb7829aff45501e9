# make test: builds the program, the stand-ins in stubs/ and the tests, then runs the tests on a
#            new Xvfb screen.
# make run:  starts the bar under Mono with the stand-ins, on the X display in DISPLAY.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
XUNIT = $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
HOST = stubs/MonoHost/bin/Debug/net48

build:
	dotnet build tests/StatBar.Tests.csproj

test: build
	xvfb-run -a -s "-screen 0 1280x1024x24 -dpi 96" mono $(XUNIT) tests/bin/Debug/net48/StatBar.Tests.dll -noshadow

run:
	dotnet build stubs/MonoHost/StatBar.MonoHost.csproj
	PATH="$(CURDIR)/stubs/programs:$$PATH" mono $(HOST)/StatBar.MonoHost.exe

.PHONY: build test run
