#!/bin/sh
# Stand-in for installing Microsoft's RDP control: registers RdpClientStandIn (RdpClientStandIn.cs) in
# Mono's registry under the ProgID MsTscAx.MsTscAx.10, where RdpClsidFinder looks for the control.
key=/etc/mono/registry/ClassesRoot/mstscax.mstscax.10/clsid
mkdir -p "$key"
echo '<values><value name="" type="string">{45fe0f6b-8a9e-40e1-8d02-391928750ec2}</value></values>' > "$key/values.xml"
