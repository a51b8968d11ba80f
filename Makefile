# Build, test and start commands (see README.md). The stand-ins in stubs/ are put on the way:
# native Windows libraries by LD_LIBRARY_PATH, powershell.exe and the browser by PATH, and, for
# the tray program under Mono, the URL hand-off by LD_PRELOAD.
STUBS := $(CURDIR)/stubs
NATIVE := $(STUBS)/native/out
RUN := /tmp/BraleroSignPrinter
export PATH := $(STUBS)/bin:$(PATH)
export LD_LIBRARY_PATH := $(NATIVE)
export BROWSER := $(STUBS)/bin/xdg-open
export BRALERO_WATCHER_PID_FILE := $(RUN)/watcher.pid
export MONO_IOMAP := all
export DOTNET_CLI_TELEMETRY_OPTOUT := 1
TRAY := 002_SignaturePrinterTrayApp/bin/Debug/net48/SignaturePrinter.TrayApp.exe
XUNIT = $(shell dotnet nuget locals global-packages -l | sed 's/^[^/]*//')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe

.PHONY: build test sign-server watcher tray

build: $(NATIVE)/libwinspool.drv.so $(NATIVE)/libkernel32.dll.so $(NATIVE)/libwtsapi32.dll.so \
       $(NATIVE)/libbrowser-preload.so $(STUBS)/.tools/pwsh
	dotnet build SignaturePrinter.sln -nologo -v q -clp:ErrorsOnly

$(NATIVE)/lib%.drv.so: $(STUBS)/native/%.c $(STUBS)/native/spool.h
	@mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -o $@ $<
$(NATIVE)/lib%.dll.so: $(STUBS)/native/%.c $(STUBS)/native/spool.h
	@mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -o $@ $<
$(NATIVE)/lib%.so: $(STUBS)/native/%.c
	@mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

$(STUBS)/.tools/pwsh:
	dotnet tool install PowerShell --version 7.6.10 --tool-path $(STUBS)/.tools

test: export BRALERO_SPOOL_DIR := $(RUN)/test/Spool
test: export XDG_DATA_HOME := $(RUN)/test/home
test: export BROWSER_LOG := $(RUN)/test/browser.log
test: build
	rm -rf $(RUN)/test && mkdir -p $(XDG_DATA_HOME)
	dotnet test tests/SignaturePrinter.Tests -nologo --no-build
	LD_PRELOAD=$(NATIVE)/libbrowser-preload.so xvfb-run -a mono $(XUNIT) tests/TrayApp.Tests/bin/Debug/net48/TrayApp.Tests.dll -noshadow

sign-server:
	dotnet stubs/SignServer/bin/Debug/net10.0/SignServer.dll --urls http://localhost:8180

watcher:
	@mkdir -p $(RUN)/Output
	echo $$$$ > $(BRALERO_WATCHER_PID_FILE); exec dotnet 003_Watcher/bin/Debug/net10.0/SignaturePrinter.Watcher.dll

tray:
	xvfb-run -n 99 -s "-screen 0 1024x768x24 -ac" sh -c \
	  'trayer --edge top --align right --widthtype pixel --width 64 --heighttype pixel --height 32 & \
	   sleep 1; LD_PRELOAD=$(NATIVE)/libbrowser-preload.so exec mono $(TRAY)'
