# Builds the library, the Windows Installer stand-in, the example and the unit tests into build/.
MCS = mcs -nologo
MSI_FLAGS = $(shell pkg-config --cflags --libs libmsi-1.0)
B = build

all: $(B)/tsMsiActivationAccessor.dll $(B)/UnitTests.dll $(B)/Example.exe $(B)/ole32.dll $(B)/msi.dll \
	$(B)/tsMsiActivationAccessorUnitTest.msi $(B)/tsMsiActivationAccessorUnitTestBase.xml $(B)/tsMsiMiscProductsAccessorUnitTestBase.xml

$(B)/Interop.WindowsInstaller.dll: stubs/WindowsInstaller/WindowsInstaller.cs
	mkdir -p $(B)
	$(MCS) -target:library -out:$@ $^

$(B)/ole32.dll $(B)/msi.dll: stubs/WindowsInstaller/WindowsInstaller.c
	mkdir -p $(B)
	gcc -shared -fPIC -Wall -o $@ $< $(MSI_FLAGS)

$(B)/TsMsiApiAssembly.dll: src/TsMsiApiAssembly/*.cs
	mkdir -p $(B)
	$(MCS) -target:library -out:$@ $^

$(B)/tsActivationDataObjects.dll: src/tsActivationDataObjects/*.cs
	mkdir -p $(B)
	$(MCS) -target:library -out:$@ $^

$(B)/tsMsiActivationAccessor.dll: src/*.cs $(B)/Interop.WindowsInstaller.dll $(B)/TsMsiApiAssembly.dll $(B)/tsActivationDataObjects.dll
	$(MCS) -target:library -out:$@ src/*.cs -r:$(B)/Interop.WindowsInstaller.dll -r:$(B)/TsMsiApiAssembly.dll -r:$(B)/tsActivationDataObjects.dll

$(B)/UnitTests.dll: src/UnitTests/*.cs $(B)/tsMsiActivationAccessor.dll
	$(MCS) -target:library -out:$@ src/UnitTests/*.cs -r:$(B)/tsMsiActivationAccessor.dll -r:$(B)/tsActivationDataObjects.dll $(shell pkg-config --libs nunit)

$(B)/Example.exe: example/Example.cs $(B)/tsMsiActivationAccessor.dll
	$(MCS) -out:$@ $< -r:$(B)/tsMsiActivationAccessor.dll -r:$(B)/tsActivationDataObjects.dll

$(B)/tsMsiActivationAccessorUnitTest.msi: src/UnitTests/*.idt
	rm -f $@
	msibuild $@ -i $^

$(B)/%.xml: src/UnitTests/%.xml
	cp $< $@

# The tests keep the registry, TEMP and the installed packages' cache (WINDIR) under build/.
test: all
	mkdir -p $(B)/temp
	cd $(B) && MONO_IOMAP=all MONO_REGISTRY_PATH=$(CURDIR)/$(B)/registry TEMP=$(CURDIR)/$(B)/temp \
		WINDIR=$(CURDIR)/$(B)/windir nunit-console -nologo -noshadow UnitTests.dll

clean:
	rm -rf $(B)

.PHONY: all test clean
