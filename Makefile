build/NativeWatchBootstrap: build/NativeWatchBootstrap.exe build/libkernel32.so
	mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config --library kernel32.dll,build/libkernel32.so -o $@ build/NativeWatchBootstrap.exe

build/NativeWatchBootstrap.exe: src/NativeWatchBootstrap.cs
	mkdir -p build
	mcs -r:System.Web.Extensions -out:$@ src/NativeWatchBootstrap.cs

build/libkernel32.so: stubs/kernel32.c
	mkdir -p build
	gcc -shared -fPIC -o $@ stubs/kernel32.c

test: build/NativeWatchBootstrap
	python3 -m unittest discover -s tests -v

.PHONY: test
