@echo off
rem Clean-build guest: runs in the temporary Windows PE machine as X:\MBVM\guest.cmd.
rem CleanWinPe.Guest fills in the build identity and the component and driver steps. The result
rem disk (RETURN.TAG) gets PROGRESS.TXT and ACTIVE.TXT while this runs, then STATUS.TXT, STEPS.TXT
rem (one CODE=exit code line per step), the installed driver INFs and the serviced BOOT.WIM.
setlocal EnableExtensions DisableDelayedExpansion
set NONCE=%%NONCE%%
if not exist X:\MBVM\%NONCE%.tag exit /b 1
set SRC=
set WORK=
set RET=
for %%d in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do (
 if exist %%d:\SOURCE.TAG (findstr /x /c:%NONCE% %%d:\SOURCE.TAG >nul && set SRC=%%d:)
 if exist %%d:\WORK.TAG (findstr /x /c:%NONCE% %%d:\WORK.TAG >nul && set WORK=%%d)
 if exist %%d:\RETURN.TAG (findstr /x /c:%NONCE% %%d:\RETURN.TAG >nul && set RET=%%d:)
)
if not defined RET exit /b 1
type nul >%RET%\STEPS.TXT
>%RET%\STATUS.TXT echo RUNNING
if not defined SRC goto fail
if not defined WORK goto fail
rem DISM mounts only on NTFS, so the workspace disk is reformatted and becomes V:.
call :say "Preparing the workspace disk"
(echo select volume %WORK%& echo remove& echo format fs=ntfs quick label=WORK& echo assign letter=V) >X:\MBVM\workspace.txt
diskpart /s X:\MBVM\workspace.txt >%RET%\ACTIVE.TXT 2>&1
if errorlevel 1 goto fail
copy /y %SRC%\source.wim V:\boot.wim >nul || goto fail
mkdir V:\mount
call :say "Opening the Windows PE image"
call :run MOUNT /Mount-Image /ImageFile:V:\boot.wim /Index:1 /MountDir:V:\mount
if errorlevel 1 goto fail
call :run CHECK /Get-MountedWimInfo
if errorlevel 1 goto fail
%%STEPS%%
call :say "Checking the installed drivers"
mkdir %RET%\INF
copy /y V:\mount\Windows\INF\oem*.inf %RET%\INF\ >nul
call :record DRIVERS
if errorlevel 1 goto fail
dism /English /Image:V:\mount /Get-Packages >%RET%\PACKAGES.TXT 2>&1
call :record PACKAGES
if errorlevel 1 goto fail
call :say "Adding MB Rescue"
xcopy /e /i /y %SRC%\payload V:\mount\MBDR >nul || goto fail
copy /y %SRC%\rescue-startnet.cmd V:\mount\Windows\System32\startnet.cmd >nul || goto fail
call :run SCRATCH /Image:V:\mount /Set-ScratchSpace:512
if errorlevel 1 goto fail
call :say "Saving the Windows PE image"
call :run COMMIT /Unmount-Image /MountDir:V:\mount /Commit
if errorlevel 1 goto fail
copy /y V:\boot.wim %RET%\BOOT.WIM >nul || goto fail
>%RET%\STATUS.TXT echo COMPLETED
call :say "Finished; shutting down"
exit /b 0

:fail
>%RET%\STATUS.TXT echo FAILED
dism /English /Unmount-Image /MountDir:V:\mount /Discard >nul 2>&1
exit /b 1

rem call :run CODE dism-arguments: runs DISM with its output in ACTIVE.TXT and records its exit code.
:run
set CODE=%1
set ARGS=%*
call set ARGS=%%ARGS:*%CODE% =%%
>%RET%\ACTIVE.TXT echo %CODE%
dism /English %ARGS% >>%RET%\ACTIVE.TXT 2>&1
call :record %CODE%
exit /b %errorlevel%

:record
>>%RET%\STEPS.TXT echo %1=%errorlevel%
exit /b %errorlevel%

:say
>%RET%\PROGRESS.TXT echo %~1
exit /b 0
