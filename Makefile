# The kernel32 stand-in is preloaded into mono by both commands: see README.md.
KERNEL32 = $(CURDIR)/stubs/libkernel32.so
PROGRAM = com.soldanix.myHD.encoding/bin/Debug/net48/com.soldanix.myHD.encoding.exe

.PHONY: test run

test: $(KERNEL32)
	LD_PRELOAD=$(KERNEL32) dotnet test tests

run: $(KERNEL32)
	dotnet build --nologo -v q com.soldanix.myHD.encoding
	LD_PRELOAD=$(KERNEL32) mono $(PROGRAM)

$(KERNEL32): stubs/kernel32.c
	gcc -shared -fPIC -o $@ $<
